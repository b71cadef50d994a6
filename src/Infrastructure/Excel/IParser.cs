using NPOI.SS.UserModel;
using System;
using System.Collections.Generic;

namespace Infrastructure.Excel
{
    public interface IParser
    {
        /// <summary>
        /// Opens an .xls or .xlsx file for reading; closing the workbook does not write to the
        /// file.
        /// </summary>
        IWorkbook ReadExcel(string path);

        /// <summary>
        /// Reads the rows of the sheet named by GetSheetName(typeof(T)); a workbook without that
        /// sheet gives an empty list.
        /// </summary>
        List<T> ParseExcel<T>(IWorkbook workbook) where T : new();

        string GetSheetName(Type type);
    }
}
