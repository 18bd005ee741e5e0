/*
 * Removes every handler from an EventHandler passed by reference, last to first, so the caller's
 * variable is null once all are gone; a failure on one handler is swallowed and removal goes on.
 */
using System;
namespace AldaNex.Enterprise.Utils
{
    public class Events
    {
        public static void Clear(ref EventHandler e)
        {
            if (e != null)
            {
                Delegate[] handlers = e.GetInvocationList();
                for (int i = handlers.Length - 1; i >= 0; i--)
                {
                    try
                    {
                        e = (EventHandler)Delegate.Remove(e, handlers[i] as EventHandler);
                    }
                    catch (Exception)
                    {
                        if (System.Diagnostics.Debugger.IsAttached)
                            Console.WriteLine();
                    }
                }
            }
        }
    }
}
