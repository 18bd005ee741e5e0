/*
 * Models a directory forest by its DNS and distinguished names, its trees and its schema classes,
 * and Dispose empties and releases those collections. The schema list is created empty and XML
 * serialization leaves it out, while Trees stays null until it is set.
 */
using System;
using System.Collections.Generic;
using System.Xml.Serialization;

namespace AldaNex.Enterprise.Models
{
    [Serializable]
    public class DirectoryForest : IDisposable
    {
        public DirectoryForest()
        {
            DirectorySchemaClass = new List<DirectorySchemaClass>();
        }

        public string DnsDomainName { get; set; }
        public string DistinguishedName { get; set; }
        public IList<DirectoryTree> Trees { get; set; }
        [XmlIgnore]
        public List<DirectorySchemaClass> DirectorySchemaClass { get; set; }

      
        public void Dispose()
        {
            try
            {
                if (DirectorySchemaClass != null)
                    DirectorySchemaClass.Clear();
            }
            catch
            {
            }
            finally
            {
                DirectorySchemaClass = null;
            }

            // Each tree is cleaned before the list is cleared, and the finally blocks null both
            // properties even if a Clear or Clean throws.
            if (Trees != null)
            {
                try 
                {
                    foreach (var item in Trees)
                    {
                        item.Clean();
                    }
                    Trees.Clear();
                }
                catch
                {
                }
                finally
                {
                    Trees = null;
                }
            }
        }
        
    }
}
