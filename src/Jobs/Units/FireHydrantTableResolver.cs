/*
 * Reads a fire-hydrant record laid out in a Word table as label and value cells. Each known label
 * cell is found by its text, and the cell after it supplies the value. Resolve returns a
 * dictionary keyed by the label strings. A label that is missing, or that sits in the table's last
 * cell, is left out.
 */
using Infrastructure.Abstructions;
using Infrastructure.Word;
using EntityFramework;
using NPOI.POIFS.FileSystem;
using NPOI.XWPF.UserModel;
using System;
using System.Collections.Generic;
using System.Linq;

namespace BackGround.Hangfire.Jobs.Units
{
    public class FireHydrantTableResolver : IWordTableResolver, ITransientDependency
    {
        private string[] keys;
        public FireHydrantTableResolver()
        {
            keys = new string[] {
                "消火栓编号",
                "形式(地上、地下)",
                "位置",
                "管网形式（环状、枝状）",
                "管网直径",
                "管网压力",
                "供水单位",
                "负责人",
                "电话",
                "安装日期",
                "变更日期",
                "注销日期",
            };
        }
        public Dictionary<string, object> Resolve(XWPFTable table)
        {
            Dictionary<string, object> result = new Dictionary<string, object>();
            // The cells are flattened row by row, so "next cell" crosses row ends: a label in a
            // row's last cell takes its value from the first cell of the next row.
            List<XWPFTableCell> cells = new List<XWPFTableCell>();
            foreach(var row in table.Rows)
            {
                foreach(var cell in row.GetTableCells())
                {
                    cells.Add(cell);
                }
            }
            foreach(var key in keys)
            {
                // A cell matches when any of its paragraphs, trimmed, equals the label. Only the
                // first matching cell counts.
                var keyCell = cells.FirstOrDefault(c => c.Paragraphs.FirstOrDefault(p => p.ParagraphText.Trim() == key) != null);
                if (keyCell != null)
                {
                    var currIndex = cells.IndexOf(keyCell);
                    if (currIndex <= cells.Count - 2)
                    {
                        var nextCell = cells[currIndex + 1];
                        result.Add(key, nextCell.Paragraphs[0].Text);
                    }
                }
            }
            return result;
        }
    }
}
