using AldaNex.Enterprise.Models;
using System.Text;

namespace AldaNex.Enterprise.Contracts
{
    public class UserAccountProvisionRequest
    {
        public ProvisionOperation Operation { get; set; }

        public string UserID { get; set; }

        public string AccountID { get; set; }

        /// <summary>
        /// Flag to indicate how to handle a user provision create operation failure.
        /// The value passed indicates the message to be displayed in the event log.
        /// </summary>
        public string BypassCreateError { get; set; }

        /// <summary>
        /// Populate for operations CreateOrUpdate and Create
        /// </summary>
        public DirectoryUserAccount CreateAccount { get; set; }

        /// <summary>
        /// Populate for operations CreateOrUpdate and Update
        /// </summary>
        public DirectoryUserAccount UpdateAccount { get; set; }

        /// <summary>
        /// Returns either the CreateAccount instance or the UpdateAccount instance
        /// </summary>
        public DirectoryUserAccount UserAccount
        {
            get
            {
                // CreateAccount wins when both are set, so a CreateOrUpdate request returns its
                // create data here.
                return CreateAccount ?? UpdateAccount;
            }
        }

        /// <summary>
        /// Populated when groups write-back is enabled for the directory and provider supports group memberships.
        /// </summary>
        public DirectoryGroupsWriteBack DirectoryGroupsWriteBack { get; set; }

        /// <summary>
        /// Unique Id used for debugging and easier troubleshooting.
        /// </summary>
        public string CorrelationId { get; set; }

        public override string ToString()
        {
            // Only identifiers are printed; account details appear only in ToDebugString, which
            // starts with this same line.
            return string.Format("{0}: UserAccountProvisionRequest - Operation: [{1}] | UserID: [{2}] | AccountID: [{3}]", CorrelationId, Operation, UserID, AccountID);
        }

        /// <summary>
        /// Multi-line dump: the summary line, then each account's debug text or NULL, with a blank
        /// line between the two sections.
        /// </summary>
        public string ToDebugString()
        {
            StringBuilder builder = new StringBuilder();
            builder.AppendLine(this.ToString());
            builder.AppendLine("CreateAccount =>");
            // If the account text spans several lines, only its first line gets this tab.
            builder.Append("\t");
            if (CreateAccount != null)
            {
                builder.AppendLine(CreateAccount.ToDebugString());
            }
            else
            {
                builder.AppendLine("NULL");
            }
            builder.AppendLine();
            builder.AppendLine("UpdateAccount =>");
            builder.Append("\t");
            if (UpdateAccount != null)
            {
                builder.AppendLine(UpdateAccount.ToDebugString());
            }
            else
            {
                builder.AppendLine("NULL");
            }
            return builder.ToString();
        }
    }
}
