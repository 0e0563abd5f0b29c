/*
 * Converts objects to and from UTF-8 JSON text in memory with the same serializer the storage
 * helper uses. Failures come back as an empty string or default(T) instead of exceptions.
 */
using System; 
using System.IO; 
using System.Runtime.Serialization.Json; 
using System.Text;

namespace SolnoRen.Utility
{
    public class JsonHelper
    {
        /**
 * Serializes the specified Object into a Json String
 */ 
        public static string Serialize<T>(T obj) 
        { 
            string retVal = string.Empty; 
            try 
            { 
                using (MemoryStream ms = new MemoryStream()) 
                {
                    DataContractJsonSerializer serializer = new DataContractJsonSerializer(obj.GetType()); 
                    serializer.WriteObject(ms, obj); 
                    // Rewinds the stream after writing; otherwise the reader would start at the
                    // end and return nothing.
                    ms.Position = 0; 
                    using (StreamReader reader = new StreamReader(ms, Encoding.UTF8))
                    { 
                      retVal = reader.ReadToEnd(); 
                    }
                } 
            } catch (Exception)
            { 
                retVal = string.Empty; 
            } 
            return retVal; 
        }

        /**  
         * Deserializes the specified Json String into the given Object Type 
         */
        public static T Deserialize<T>(string jsonString) 
        {
            // T needs a parameterless constructor; a failure here is caught and gives default(T).
            // The instance only supplies the runtime type and is replaced by the parsed value.
            T retVal = System.Activator.CreateInstance<T>(); 
            try 
            {
                using (MemoryStream ms = new MemoryStream(Encoding.UTF8.GetBytes(jsonString)))
                { 
                    DataContractJsonSerializer objSerializer = new DataContractJsonSerializer(retVal.GetType());
                    retVal = (T)objSerializer.ReadObject(ms);
                }
            }
            catch (Exception)
            {
                // Malformed JSON, a null string and a type mismatch all end here.
                retVal = default(T);
            } 
            return retVal; 
        }

    }
}
