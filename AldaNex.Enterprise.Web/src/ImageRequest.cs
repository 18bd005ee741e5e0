using ServiceStack.ServiceHost;

namespace AldaNex.Enterprise.Web
{
    /// <summary>
    /// ToString text is what a load-balancer probe gets back as its body.
    /// </summary>
    public class ImageRequest
    {
        //Send something back to the requestor so they know it was successful
        //if they read it that is.
        public override string ToString()
        {
            return "Load Balance Image Request";
        }
    }
}
