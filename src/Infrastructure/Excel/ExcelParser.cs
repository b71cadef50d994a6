using Infrastructure.Abstructions;
using NPOI.SS.UserModel;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;

namespace Infrastructure.Excel
{
    /// <summary>
    /// Reads a sheet whose first row holds the headers. An object property has a group header in
    /// the first row and its members' headers in the second row, at or after the group's column.
    /// Data starts on the third row.
    /// </summary>
    public class ExcelParser : IParser, ITransientDependency
    {
        private readonly DataFormatter _formatter = new DataFormatter();

        public IWorkbook ReadExcel(string path)
        {
            using (var stream = new FileStream(path, FileMode.Open, FileAccess.Read))
            {
                return WorkbookFactory.Create(stream);
            }
        }

        public string GetSheetName(Type type)
        {
            return type.GetCustomAttribute<SheetAttribute>().Name;
        }

        public List<T> ParseExcel<T>(IWorkbook workbook) where T : new()
        {
            var result = new List<T>();
            var sheet = workbook.GetSheet(GetSheetName(typeof(T)));
            if (sheet == null)
            {
                return result;
            }
            var headerRow = sheet.GetRow(0);
            var memberRow = sheet.GetRow(1);
            for (var i = 2; i <= sheet.LastRowNum; i++)
            {
                var row = sheet.GetRow(i);
                if (row == null || row.Cells.All(c => ReadCell(c) == null))
                {
                    continue;
                }
                var item = new T();
                Fill(item, row, headerRow, memberRow, 0);
                result.Add(item);
            }
            return result;
        }

        /// <summary>
        /// Sets the item's properties from the row, finding each column by its header in
        /// headerRow at or after the start column. Returns whether any cell was filled, so an
        /// object property stays null on a row where all its cells are blank.
        /// </summary>
        private bool Fill(object item, IRow row, IRow headerRow, IRow memberRow, int start)
        {
            var filled = false;
            foreach (var property in item.GetType().GetProperties())
            {
                var header = property.GetCustomAttribute<HeaderAttribute>();
                var column = header == null ? -1 : FindColumn(headerRow, header.Text, start);
                if (column < 0)
                {
                    continue;
                }
                object value;
                if (property.PropertyType == typeof(string))
                {
                    value = ReadCell(row.GetCell(column));
                }
                else
                {
                    var member = Activator.CreateInstance(property.PropertyType);
                    value = Fill(member, row, memberRow, null, column) ? member : null;
                }
                if (value != null)
                {
                    property.SetValue(item, value);
                    filled = true;
                }
            }
            return filled;
        }

        private int FindColumn(IRow headerRow, string text, int start)
        {
            var cell = headerRow?.Cells.FirstOrDefault(c => c.ColumnIndex >= start && ReadCell(c) == text);
            return cell == null ? -1 : cell.ColumnIndex;
        }

        /// <summary>
        /// The text the cell shows, trimmed; a blank cell gives null.
        /// </summary>
        private string ReadCell(ICell cell)
        {
            var text = cell == null ? null : _formatter.FormatCellValue(cell).Trim();
            return string.IsNullOrEmpty(text) ? null : text;
        }
    }
}
