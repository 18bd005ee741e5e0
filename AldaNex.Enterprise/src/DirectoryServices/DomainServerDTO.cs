namespace AldaNex.Enterprise.DirectoryServices
{
    /// <summary>
    /// Domain Controller object referred to in Ldap Paging Manager
    /// </summary>
    public class DomainServerDTO
    {
        public string Name { get; set; }
        public string Site { get; set; }
        public string IP { get; set; }

        /// <summary>
        /// For Debugging
        /// </summary>
        public override string ToString()
        {
            return string.Format("Domain Controller: [{0}] | Site: [{1}] | IP: [{2}]", this.Name, this.Site != null ? this.Site : "NULL", this.IP);
        }

        /// <summary>
        /// Domain Controller Equality Methods.
        /// </summary>
        public override bool Equals(object obj)
        {
            //Check if same type.
            var other = obj as DomainServerDTO;
            // Servers are equal when their IP matches, ignoring case; name and site are not
            // compared.
            if (other != null)
                return this.IP.Equals(other.IP, System.StringComparison.CurrentCultureIgnoreCase);

            //Otherwise no dice
            return false;
        }
    }
}
