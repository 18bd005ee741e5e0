using System;

namespace AldaNex.Enterprise.Connector.Handlers
{
    /// <summary>Names the service a command handler works through.</summary>
    [AttributeUsage(AttributeTargets.Class)]
    public class HandlerCategoryAttribute : Attribute
    {
        public HandlerCategoryAttribute(Type category)
        {
            Category = category;
        }

        public Type Category { get; private set; }
    }
}
