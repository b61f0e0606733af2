/*
 * Reads XML files through one shared schema-validating reader configuration and deserializes them
 * with XmlSerializer. Validation errors and warnings both go to a handler that logs and throws,
 * which stops the read; DeserializeXmlFile then rewraps that exception with the file name and
 * position. While deserializing it switches the process-wide current directory to the given
 * directory and restores it afterwards. HandleTextOnlyElement reads the single text child of an
 * element.
 */
using System;
using System.IO;
using System.Text;
using System.Xml;
using System.Xml.Schema;
using System.Xml.Serialization;
using NLog;

namespace DorteVel {
   /// <summary>
   /// Loads and validates XML documents
   /// </summary>
   internal static class Xml {
      private static readonly Logger Logger = LogManager.GetCurrentClassLogger();
      /// <summary>
      /// Built once on first use of the class and shared, with its event handler, by every reader
      /// created here.
      /// </summary>
      private static readonly XmlReaderSettings ValidatorSettings = ConfigureXmlValidatorSettings();

      private static void ValidationError(object sender, ValidationEventArgs arguments) {
         Logger.Error("Validation error at line {0}, position {1}: {2}", arguments.Exception.LineNumber, arguments.Exception.LinePosition, arguments.Message);
         // Throwing aborts reading at the first reported problem, and because
         // ReportValidationWarnings is set, a warning aborts it too.
         throw new XmlException("Validation error at:", arguments.Exception, arguments.Exception.LineNumber, arguments.Exception.LinePosition);
      }

      private static XmlReaderSettings ConfigureXmlValidatorSettings() {
         var schemaSettings = new XmlReaderSettings {
            ValidationType = ValidationType.Schema,
            CloseInput = true,             // Close the underlying stream when done reading
            IgnoreWhitespace = true,       // Filter whitespace that is not significant
            IgnoreComments = true,         // Don't pass comments to the user
            ValidationFlags = XmlSchemaValidationFlags.ProcessInlineSchema | 
                              XmlSchemaValidationFlags.ProcessSchemaLocation | 
                              XmlSchemaValidationFlags.ReportValidationWarnings,
         };
         schemaSettings.ValidationEventHandler += ValidationError;
         return schemaSettings;
      }

      public static T DeserializeXmlFile<T>(string fileName, string directory) {
         string cwd = Directory.GetCurrentDirectory();
         XmlReader r = null;
         if(fileName == null) {
            throw new ArgumentNullException("fileName", "Null fileName passed to DeserializeXMLFile.");
         }
         directory = directory ?? "";
         // An empty or nonexistent directory leaves the current directory as it is, and the
         // combined path below is then relative to it.
         if(directory != "" && Directory.Exists(directory)) {
            // Made full first, since the path combined below would otherwise resolve from inside it.
            directory = Path.GetFullPath(directory);
            Directory.SetCurrentDirectory(directory);
         }
         try {
            r = CreateXmlValidatingReader(Path.Combine(directory, fileName));
            var s = new XmlSerializer(typeof(T));
            return (T)s.Deserialize(r);
         }
         catch(Exception e) {
            // XmlSerializer reports a read failure as an InvalidOperationException wrapping the
            // original, so the XmlException from ValidationError sits one level down; the type
            // test is exact, so subclasses of XmlException are rethrown as they are.
            if(e.InnerException != null && e.InnerException.GetType() == typeof(XmlException)) {
               var innerException = (XmlException)e.InnerException;
               var b = new StringBuilder();
               b.AppendFormat("Validation error in {0} at line {1}, position {2}: ", fileName, innerException.LineNumber, innerException.LinePosition);
               b.Append(innerException.InnerException != null ? innerException.InnerException.Message : innerException.Message);
               var wrappingException = new XmlException(b.ToString(), innerException);
               Logger.Error(wrappingException);
               throw wrappingException;
            }
            throw;
         }
         finally {
            // Closing the reader also closes the file, because the settings set CloseInput.
            if(r != null) {
               r.Close();
            }
            // Runs even when deserialization throws, so the caller's current directory always
            // comes back.
            Directory.SetCurrentDirectory(cwd);
         }
      }

      public static XmlReader CreateXmlValidatingReader(string fileName) {
         // The context names no base URI, so the one XmlReader.Create makes of fileName is used, and
         // relative locations in the document resolve against it.
         var context = new XmlParserContext(null, null, "", "", "", "", "", "", XmlSpace.Default);
         try {
            return XmlReader.Create(fileName, ValidatorSettings, context);
         }
         catch(FileNotFoundException fe) {
            // Rewrapped with a readable message, keeping the missing file's name and the original
            // as inner exception.
            throw new FileNotFoundException(string.Format("File '{0}' does not exist.", fe.FileName), fe.FileName, fe);
         }
         catch(DirectoryNotFoundException de) {
            throw new DirectoryNotFoundException(string.Format("Directory '{0}' does not exist.", Path.GetDirectoryName(fileName)), de);
         }
      }

      /// <summary>
      /// Expects the reader on an element's start tag: it reads the first child, requires a Text
      /// node, and reads once more to step past it, so an empty element or one whose first child is
      /// CDATA throws FormatException.
      /// </summary>
      public static string HandleTextOnlyElement(this XmlReader reader) {
         Logger.Trace("Handling textOnly element");
         string messageText;
         if(reader.Read() && reader.NodeType == XmlNodeType.Text) {
            messageText = reader.Value;
            if(messageText.Length < 1)
               throw new FormatException("textOnly element text value too short");
            reader.Read();
         }
         else {
            throw new FormatException("textOnly element contains no text");
         }
         Logger.Trace("Done handling textOnly element");
         return messageText;
      }
   }
}
