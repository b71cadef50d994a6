/*
 * Turns one Word table into the dictionary ImportUMEsJob reads: a list of member rows and two
 * equipment dictionaries. Resolve walks the rows once and tracks the current section from the
 * first cell, which holds text only on a section's first row. It sorts rows into member, equipment
 * and other equipment lists. The helpers then map member cells to fixed keys and read equipment as
 * pairs of rows, a name row followed by a count row.
 */
using Infrastructure.Abstructions;
using Infrastructure.Word;
using NPOI.XWPF.UserModel;
using System;
using System.Collections.Generic;
using System.Linq;

namespace BackGround.Hangfire.Jobs.UMEs
{
    public class UMETableResolver: IWordTableResolver, ITransientDependency
    {
        /// <summary>
        /// Keys for member columns 1 to 6 in order; column 0 is the section column and is skipped.
        /// </summary>
        private List<string> fmkeys = new List<string> { "姓名", "性别", "出生年月", "站内职务", "兼任职务", "联系电话" };
        
        public Dictionary<string, object> Resolve(XWPFTable table)
        {
            var allInfo = new Dictionary<string, object>()
            {
                {"队员情况", new List<Dictionary<string, object>> { } },
                {"消防装备器材配备", new List<Dictionary<string, object>> { } }
            };
            var lastMajor = string.Empty;

            var fireMenRows = new List<XWPFTableRow>();
            var eqRows = new List<XWPFTableRow>();
            var otherEqRows = new List<XWPFTableRow>();

            bool isNewMajor = false;
            bool isOtherEq = false;
            foreach(var row in table.Rows)
            {
                var contents = row.GetTableCells();
                var majorKey = GetStringContentOfCell(contents[0]);
                // A row whose first cell is empty belongs to the last section named; rows under
                // any other section name are ignored.
                if (!string.IsNullOrEmpty(majorKey))
                {
                    isNewMajor = true;
                    lastMajor = majorKey;
                }
                else
                {
                    isNewMajor = false;
                }
                if(lastMajor.Trim() == "队员情况")
                {
                    // The row that carries the section name is left out of the member rows.
                    if (!isNewMajor)
                    {
                        fireMenRows.Add(row);
                    }
                   
                }
                else if(lastMajor.Trim() == "消防装备器材配备")
                {
                    
                    // Unlike in the member section, the equipment section's first row is kept, so
                    // it becomes the first name row of a pair. The row whose second cell reads
                    // 其他消防装备、器材 is dropped and sends every later row in the section to the other
                    // list; this switch is never reset.
                    var minorKey = GetStringContentOfCell(contents[1]);
                    if(minorKey.Trim() == "其他消防装备、器材")
                    {
                        isOtherEq = true;
                        continue;
                    }
                    if (isOtherEq)
                    {
                        otherEqRows.Add(row);
                    }
                    else
                    {
                        eqRows.Add(row);
                    }
                    
                }
                

            }
            (allInfo["队员情况"] as List<Dictionary<string, object>>).AddRange(GetFireMenInfos(fireMenRows));
            (allInfo["消防装备器材配备"] as List<Dictionary<string, object>>).Add(GetEquipmentInfos(eqRows));
            (allInfo["消防装备器材配备"] as List<Dictionary<string, object>>).Add(GetOtherEquipmentInfos(otherEqRows));
            return allInfo;
        }

        private string GetStringContentOfCell(XWPFTableCell cell)
        {
            var c = cell.Paragraphs.Select(p => p.ParagraphText);
            return string.Join(null, c);
        }

        private List<Dictionary<string, object>> GetFireMenInfos(List<XWPFTableRow> rows)
        {
            var result = new List<Dictionary<string, object>>();
            rows.ForEach(row =>
            {
                var cells = row.GetTableCells();
                var rowDict = new Dictionary<string, object>();
                // A row with more than seven cells throws, as there are only six keys; a shorter
                // row yields fewer keys.
                for (var j = 1; j < cells.Count; j++)
                {
                    string key = fmkeys[j - 1];
                    string value = GetStringContentOfCell(cells[j]);
                    
                    rowDict.Add(key, value);

                }
                result.Add(rowDict);
            });
            return result;
        }
        private Dictionary<string, object> GetEquipmentInfos(List<XWPFTableRow> rows)
        {
            var eqInfo = new Dictionary<string, object>();
            // Rows are read in pairs, name row then count row, so an odd row count makes rows[i+1]
            // throw. Only the first paragraph of a name cell is used, and a name seen before keeps
            // its first count.
            for (var i = 0; i < rows.Count; i += 2)
            {
                var keyCells = rows[i].GetTableCells();
                var valueCells = rows[i+1].GetTableCells();
                for (var j = 1; j < keyCells.Count; j++)
                {
                    var key = keyCells[j].Paragraphs[0].ParagraphText;
                    var value = GetStringContentOfCell(valueCells[j]);
                    if(!eqInfo.ContainsKey(key))
                        eqInfo.Add(key, value);
                }
            }
            return eqInfo;
        }
        private Dictionary<string, object> GetOtherEquipmentInfos(List<XWPFTableRow> rows)
        {
            var eqInfo = new Dictionary<string, object>();
            for (var i = 0; i < rows.Count; i += 2)
            {
                var keyCells = rows[i].GetTableCells();
                var valueCells = rows[i + 1].GetTableCells();
                // Same pairing as GetEquipmentInfos, but columns 0 and 1 are skipped and the whole
                // text of the name cell is used.
                for (var j = 2; j < keyCells.Count; j++)
                {
                    var key = GetStringContentOfCell(keyCells[j]);
                    var value = GetStringContentOfCell(valueCells[j]);
                    if (!eqInfo.ContainsKey(key))
                        eqInfo.Add(key, value);
                }
            }
            return eqInfo;
        }
    }
}
