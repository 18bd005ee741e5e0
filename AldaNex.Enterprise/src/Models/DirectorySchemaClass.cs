/*
 * Describes a schema object class by its name, its possible parent classes and its mandatory and
 * optional attributes; Clean empties and drops those collections, and AddingVirtualAttrs appends
 * optional attributes by name.
 */
using System.Collections.Generic;

namespace AldaNex.Enterprise.Models
{
    /// <summary>
    /// This class represents a Directory schema object class.
    /// </summary>
    public class DirectorySchemaClass
    {
        public string Name { get; set; }

        public ICollection<string> PossibleParentClassses { get; set; }

        public ICollection<DirectorySchemaAttribute> MandatoryAttributes { get; set; }

        public ICollection<DirectorySchemaAttribute> OptionalAttributes { get; set; }

        public void Clean()
        {

            // Each collection has its own try block, so a Clear that throws does not stop the
            // others, and the finally blocks null each reference regardless.
            try
            {
                if (PossibleParentClassses != null)
                    PossibleParentClassses.Clear();
            }
            catch
            {
            }
            finally
            {
                PossibleParentClassses = null;
            }

            try
            {
                if (MandatoryAttributes != null)
                    MandatoryAttributes.Clear();
            }
            catch
            {
            }
            finally
            {
                MandatoryAttributes = null;
            }

            try
            {
                if (OptionalAttributes != null)
                    OptionalAttributes.Clear();
            }
            catch
            {
            }
            finally
            {
                OptionalAttributes = null;
            }

        }

        public void AddingVirtualAttrs(params string[] virtualAttrs)
        {
            // OptionalAttributes must be set, so this throws after Clean; given (" cn ", "", null)
            // it skips the blank and null entries and adds one attribute named "cn".
            foreach (string item in virtualAttrs)
            {
                if (!string.IsNullOrWhiteSpace(item))
                {
                    OptionalAttributes.Add(new DirectorySchemaAttribute { Name = item.Trim() });
                }
            }
        }
    }
}
