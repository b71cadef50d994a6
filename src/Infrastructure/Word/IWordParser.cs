using NPOI.XWPF.UserModel;
using System.Collections.Generic;

namespace Infrastructure.Word
{
    public interface IWordParser
    {
        /// <summary>
        /// Opens a .docx file for reading; closing the document does not write to the file.
        /// </summary>
        XWPFDocument ReadDocument(string path);

        /// <summary>
        /// Returns one dictionary per table of the document, in order.
        /// </summary>
        List<Dictionary<string, object>> Parse(XWPFDocument document, IWordTableResolver resolver);
    }
}
