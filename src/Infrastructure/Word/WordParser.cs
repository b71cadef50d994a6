/*
 * Opens Word documents and maps each table to a dictionary through the resolver the caller passes,
 * so knowledge of the table layout stays in the resolver. The document is built while the file
 * stream is open.
 */
using Infrastructure.Abstructions;
using NPOI.XWPF.UserModel;
using System.Collections.Generic;
using System.IO;
using System.Linq;

namespace Infrastructure.Word
{
    public class WordParser : IWordParser, ITransientDependency
    {
        public XWPFDocument ReadDocument(string path)
        {
            using (var stream = new FileStream(path, FileMode.Open, FileAccess.Read))
            {
                return new XWPFDocument(stream);
            }
        }

        public List<Dictionary<string, object>> Parse(XWPFDocument document, IWordTableResolver resolver)
        {
            return document.Tables.Select(resolver.Resolve).ToList();
        }
    }
}
