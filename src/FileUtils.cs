/*
 * Finds XML files in a packet by their bare file name and loads them, and copies a stream into a
 * byte array. Both lookups strip any directory part from each packet entry name, skip empty
 * results, compare the rest with the requested name ignoring case, and take the first match. They
 * return null when nothing matches, and differ only in how the opened stream is parsed.
 */
namespace VALRETRA.Common.Helpers
{
    using System.IO;
    using System.Linq;
    using System.Xml.Linq;

    using LanDocs.Common.Exchange.Script.Common.Interfaces;

    public static class FileUtils
    {
        public static XDocument FindFile(IPacketFiles files, string name)
        {
            var fileName = files.FileNames
                   .Select(Path.GetFileName)
                   .Where(e => !string.IsNullOrEmpty(e))
                   .Where(e => e.Equals(name, System.StringComparison.OrdinalIgnoreCase))
                   .FirstOrDefault();

            if (string.IsNullOrEmpty(fileName))
            {
                return null;
            }

            // The stream is disposed as soon as loading returns, so the document is fully read
            // into memory before it is handed back.
            using (System.IO.Stream stream = files.GetFileStream(fileName))
            {
                return XDocument.Load(stream);
            }
        }

        public static XDocument FindUtf8File(IPacketFiles files, string name)
        {
            var fileName = files.FileNames
                .Select(Path.GetFileName)
                .Where(e => !string.IsNullOrEmpty(e))
                .Where(e => e.Equals(name, System.StringComparison.OrdinalIgnoreCase))
                .FirstOrDefault();

            if (string.IsNullOrEmpty(fileName))
            {
                return null;
            }

            using (System.IO.Stream stream = files.GetFileStream(fileName))
            {
                // Parsing is delegated to XmlHelper.GetUtf8Xml instead of XDocument.Load.
                return XmlHelper.GetUtf8Xml(stream);
            }
        }


        public static byte[] ReadFully(this System.IO.Stream input)
        {
            // Copies in 16 KB chunks from the stream's current position until Read returns 0. The
            // input is neither rewound nor closed here.
            byte[] buffer = new byte[16 * 1024];
            using (System.IO.MemoryStream ms = new System.IO.MemoryStream())
            {
                int read;
                while ((read = input.Read(buffer, 0, buffer.Length)) > 0)
                {
                    ms.Write(buffer, 0, read);
                }
                return ms.ToArray();
            }
        }
    }
}
