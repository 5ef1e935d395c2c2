/*
 * Keeps a copy of the tag definitions as an XML file in the adapter's data directory so they can
 * be loaded again later. Write serializes a list into the file and Read turns the file back into
 * definitions. Both build the path through FilePath on every call and log any failure instead of
 * throwing it.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Xml.Serialization;

using Awesome.Data;
using System.Diagnostics.CodeAnalysis;

namespace Awesome.Communication.Client
{
    [Serializable]
    public class TagConfigBackUp
    {
        public TagDefinition[] Tags { get; set; }

        static string FilePath
        {
            get { return Path.Combine(AdapterSettings.UsedDataDirectory, "TagConfigBackUp.xml"); }
        }

        [SuppressMessage("Microsoft.IO", "CA1303:DoNotPassLiteralsAsLocalizedParameters", MessageId = "Awesome.Log.Error(System.String,System.Exception,System.Object[])")]
        internal static void Write(List<TagDefinition> tagDefinitions)
        {
           try 
	        {	        
                var backup = new TagConfigBackUp();
                // A null list makes ToArray throw here, before the file is opened, so the catch
                // logs it and any earlier backup stays untouched.
                backup.Tags = tagDefinitions.ToArray();

                var serializer = new XmlSerializer(typeof(TagConfigBackUp));
                // FileMode.Create truncates an earlier backup before the new XML is written into
                // it.
                using (var fs = new FileStream(FilePath, FileMode.Create))
                {
                    serializer.Serialize(fs, backup);
                }
	        }
            catch (Exception x)
	        {
		        Log.Error("Error writing " + FilePath, x);
	        }
        }

        [SuppressMessage("Microsoft.IO", "CA1303:DoNotPassLiteralsAsLocalizedParameters", MessageId = "Awesome.Log.Error(System.String,System.Exception,System.Object[])")]
        internal static IEnumerable<TagDefinition> Read()
        {
            try {
                // Null means there is no backup: the file is missing, opening or deserializing it
                // threw, or its root was not a TagConfigBackUp. A file without a Tags element
                // returns null Tags instead.
                if (!File.Exists(FilePath))
                    return null;

                TagConfigBackUp result = null;

                var serializer = new XmlSerializer(typeof(TagConfigBackUp));
                using (var fs = new FileStream(FilePath, FileMode.Open, FileAccess.Read))
                {
                    result = serializer.Deserialize(fs) as TagConfigBackUp; 
                }

                if (result != null)
                {
                    return result.Tags;
                }
            }
            catch (Exception x)
            {
                Log.Error("Error reading " + FilePath, x);
            }

            return null;
        }
                
    }
}
