/*
 * Imports fire hydrant rows from an uploaded Word document into the Water table as a background
 * job. Execute loads the file and its unit link, and has the word parser turn the document's
 * tables into one dictionary per row through FireHydrantTableResolver. BuildWater maps each
 * dictionary to a Water entity. Each row is then inserted, or copied onto a record with the same
 * location name and uniacid, and saved on its own. Row failures are gathered and thrown together
 * at the end.
 */
using BackGround.Hangfire.Jobs.Units;
using Domain.Models.Waters;
using EntityFramework;
using Infrastructure.Abstructions;
using Infrastructure.Converts;
using Infrastructure.Word;
using Microsoft.EntityFrameworkCore;
using NPOI.XWPF.UserModel;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;

namespace BackGround.Hangfire.Jobs.FireHydrant
{
    public class ImportFireHydrantsJob : ITransientDependency, IImportFireHydrantsJob
    {

        private readonly FireHydrantTableResolver _fireHydrantTableResolver;
        private readonly FireStationDbContext _context;
        private readonly IConverter _converter;
        private readonly IWordParser _parser;
        public ImportFireHydrantsJob(FireHydrantTableResolver fireHydrantTableResolver,
            FireStationDbContext context, IConverter converter, IWordParser parser)
        {
            _fireHydrantTableResolver = fireHydrantTableResolver;
            _context = context;
            _converter = converter;
            _parser = parser;

        }

        public async Task Execute(Guid fileId)
        {
            // The file supplies the document path, and the FileUnits link supplies the uniacid and
            // group id that scope every row, so a missing record of either stops the job before
            // any parsing.
            var file = await _context.UploadedFiles.Where(u => u.Id == fileId).FirstOrDefaultAsync();
            if (file == null)
            {
                throw new Exception($"没有找到id为{fileId}的文件");
            }
            var fileUnit = await _context.FileUnits.Where(f => f.FileId == fileId).FirstOrDefaultAsync();
            if (fileUnit == null)
            {
                throw new Exception($"没有找到文件{fileId}的单位关联记录");
            }
            var uniacid = fileUnit.Uniacid;
            var groupId = fileUnit.GroupId;
            var fileName = file.Path;
            var errorMessages = new List<string>();
            // This is only a query, not a list: each FirstOrDefault below runs it again against
            // the database, so a hydrant saved for an earlier row is found when a later row has
            // the same location name.
            var waterQuery = _context.Water.Where(w => w.Uniacid == uniacid);

            var word = _parser.ReadDocument(fileName);
            var parseResult = _parser.Parse(word, _fireHydrantTableResolver);
            word.Close();
            foreach (var dict in parseResult)
            {
                try
                {
                    // BuildWater throws on a missing column or a bad diameter or pressure; the
                    // catch below handles it, and only this row is skipped.
                    var water = BuildWater(dict, uniacid, groupId);
                    // Matching is by location name within this uniacid only; if several records
                    // share the name, the first match wins.
                    var existWater = waterQuery.FirstOrDefault(w => w.LocationName == water.LocationName);
                    if (existWater == null)
                    {
                        await _context.Water.AddAsync(water);
                    } else
                    {
                        //检查是否版更新, 这里是除了区域之外的所有属性

                        existWater.Type = water.Type;
                        existWater.Code = water.Code;
                        existWater.GuanwangDiam = water.GuanwangDiam;
                        existWater.GuanwangPressure = water.GuanwangPressure;
                        existWater.GuanangType = water.GuanangType;
                        existWater.SupplyCompany = water.SupplyCompany;
                        existWater.PrincipalName = water.PrincipalName;
                        existWater.PrincipalPhoneNum = water.PrincipalPhoneNum;
                        existWater.InstallDate = water.InstallDate;
                        existWater.ChangeDate = water.ChangeDate;
                        existWater.CancelDate = water.CancelDate;
                        // Fields not copied here, such as Status, CategoryId, GroupId, Latitude
                        // and Longitude, keep the values already stored.
                        existWater.UpdateTime = DateTime.Now;
                    }

                    // Saving per row means a failure loses only that row's change; rows saved
                    // before it stay in the database.
                    await _context.SaveChangesAsync();
                }
                catch (Exception e)
                {
                    // Drop the row that failed, so the rows after it are saved on their own.
                    _context.ChangeTracker.Clear();
                    if (!errorMessages.Contains(e.Message))
                        errorMessages.Add(e.Message);

                }

            }

            // Throwing after the loop lets every good row be saved first while still failing the
            // job, with all distinct messages joined by semicolons.
            if (errorMessages.Any())
            {
                throw new Exception(string.Join(';', errorMessages));
            }

        }

        /// <summary>
        /// Maps one parsed row to a new Water entity, and a missing heading key throws
        /// KeyNotFoundException. Type is 0 only when the trimmed text is exactly 地上, and
        /// GuanangType is 0 only when the text contains 环; anything else gives 1. CategoryId and
        /// Status are fixed at 1 and the coordinates at 0.
        /// </summary>
        private Water BuildWater(Dictionary<string, object> dictionary, int uniacid, int groupId)
        {
            var water = new Water
            {
                Uniacid = uniacid,
                GroupId = groupId,
                LocationName = dictionary["位置"].ToString(),
                CategoryId = 1,

                Type = (short)(dictionary["形式(地上、地下)"].ToString().Trim() == "地上" ? 0 : 1),
                Code = dictionary["消火栓编号"].ToString(),
                Status = 1,
                Latitude = 0,
                Longitude = 0,
                GuanangType = (short)(dictionary["管网形式（环状、枝状）"].ToString().Contains("环") ? 0 : 1),
                SupplyCompany = dictionary["供水单位"].ToString(),
                PrincipalName = dictionary["负责人"].ToString(),
                PrincipalPhoneNum = dictionary["电话"].ToString(),
                InstallDate = dictionary["安装日期"].ToString(),
                ChangeDate = dictionary["变更日期"].ToString(),
                CancelDate = dictionary["注销日期"].ToString(),
                GuanwangDiam = (float)ConvertLength(dictionary["管网直径"].ToString()),
                GuanwangPressure = (float)ConvertPresure(dictionary["管网压力"].ToString()),
                UpdateTime = DateTime.Now
            };
            return water;
        }

        /// <summary>
        /// Takes the first number in the text and treats the rest of the text, lowercased but not
        /// trimmed, as the unit, which must equal M, CM, MM, KM or NM. For example, 150mm gives 150
        /// with unit mm, which IConverter converts to meters. Any other leftover, such as a space
        /// before the unit, throws.
        /// </summary>
        private double ConvertLength(string length)
        {
            var pattern = @"\d+\.?\d*";
            var match = System.Text.RegularExpressions.Regex.Match(length, pattern);
            if (match.Success)
            {
                var value = double.Parse(match.Value);
                var unit = length.Replace(match.Value, "").ToLower();
                Converter.LengthUnits lengthUnits;
                if (unit == Converter.LengthUnits.M.ToString().ToLower())
                {
                    lengthUnits = Converter.LengthUnits.M;
                }
                else if (unit == Converter.LengthUnits.CM.ToString().ToLower())
                {
                    lengthUnits = Converter.LengthUnits.CM;
                }
                else if (unit == Converter.LengthUnits.MM.ToString().ToLower())
                {
                    lengthUnits = Converter.LengthUnits.MM;
                }
                else if (unit == Converter.LengthUnits.KM.ToString().ToLower())
                {
                    lengthUnits = Converter.LengthUnits.KM;
                }
                else if (unit == Converter.LengthUnits.NM.ToString().ToLower())
                {
                    lengthUnits = Converter.LengthUnits.NM;
                }
                else
                {
                    throw new Exception("错误的长度值" + length);
                }
                return _converter.ConvertLength(value, lengthUnits, Converter.LengthUnits.M);
            }
            else
            {
                throw new Exception("错误的长度值" + length);
            }
        }
        /// <summary>
        /// Works like ConvertLength for pressure: the unit must match MPA, KPA, Pascal or WaterZhu
        /// in any letter case, so 0.35MPa gives 0.35 in megapascals; anything else throws.
        /// </summary>
        private double ConvertPresure(string presure)
        {
            var pattern = @"\d+\.?\d*";
            var match = System.Text.RegularExpressions.Regex.Match(presure, pattern);
            if (match.Success)
            {
                var value = double.Parse(match.Value);
                var unit = presure.Replace(match.Value, "").ToLower();
                Converter.PresureUnits presureUnits;
                if (unit == Converter.PresureUnits.MPA.ToString().ToLower())
                {
                    presureUnits = Converter.PresureUnits.MPA;
                }
                else if (unit == Converter.PresureUnits.KPA.ToString().ToLower())
                {
                    presureUnits = Converter.PresureUnits.KPA;
                }
                else if (unit == Converter.PresureUnits.Pascal.ToString().ToLower())
                {
                    presureUnits = Converter.PresureUnits.Pascal;
                }
                else if (unit == Converter.PresureUnits.WaterZhu.ToString().ToLower())
                {
                    presureUnits = Converter.PresureUnits.WaterZhu;
                }
                else
                {
                    throw new Exception("压力值非法" + presure);
                }
                return _converter.ConvertPresure(value, presureUnits, Converter.PresureUnits.MPA);
            }
            else
            {
                throw new Exception("压力值非法" + presure);
            }
        }
    }
}
