/*
 * Imports a unit's members and equipment from an uploaded Word document as a background job.
 * Execute finds the file and its unit link, and the word parser reads the document's tables
 * through UMETableResolver. For each table result, the member rows are saved first, then the
 * equipment dictionaries. Both save methods look for an existing record with the same uniacid and
 * unit before adding one, and write a change only when the stored value differs. Nothing is caught
 * here, so the first failing row ends the job, and rows already saved stay saved.
 */
using EntityFramework;
using Infrastructure.Abstructions;
using Infrastructure.Converts;
using Infrastructure.Word;
using Microsoft.EntityFrameworkCore;
using NPOI.XWPF.UserModel;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading.Tasks;

namespace BackGround.Hangfire.Jobs.UMEs
{
    public class ImportUMEsJob: ITransientDependency
    {
        private readonly FireStationDbContext _context;
        private readonly UMETableResolver _resolver;
        private readonly IConverter _converter;
        private readonly IWordParser _parser;
        public ImportUMEsJob(FireStationDbContext context, IConverter converter, IWordParser parser,
            UMETableResolver resolver)
        {
            _context = context;
            _converter = converter;
            _parser = parser;
            _resolver = resolver;
        }

        public async Task Execute(Guid fileId)
        {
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
            // Members and equipment are scoped by UnitId and uniacid from the file's unit link.
            var unitId = fileUnit.UnitId;
            var uniacid = fileUnit.Uniacid;
            var fileName = file.Path;
            var word = _parser.ReadDocument(fileName);
            var parseResult = _parser.Parse(word, _resolver);
            word.Close();

            foreach(var dic in parseResult)
            {
                // Each table result from UMETableResolver holds the member list under this key,
                // and two dictionaries under the equipment key: standard equipment first, then
                // other equipment.
                var fireMenInfos = (List<Dictionary<string, object>>)dic["队员情况"];
                await SaveFireMen(fireMenInfos, unitId, uniacid);
                var eqInfos = (List<Dictionary<string, object>>)dic["消防装备器材配备"];
                await SaveEquipments(eqInfos, unitId, uniacid);
            }
            
        }

        /// <summary>
        /// Adds a member or updates the job title of a member already saved. A match needs the same
        /// name, gender, phone, uniacid and unit, so a changed phone number adds a new row. A new
        /// member is saved at once, so the same member further down is matched; other changes are
        /// saved once, after every row.
        /// </summary>
        private async Task SaveFireMen(List<Dictionary<string, object>> fireMenInfos, int unitId, int uniacid)
        {
            foreach(var fireMenInfo in fireMenInfos)
            {
                var fireMen = new Domain.Models.FireMen.FireMen
                {
                    Uniacid = uniacid,
                    Name = fireMenInfo["姓名"].ToString(),
                    Gender = fireMenInfo["性别"].ToString().Trim().Contains("男") ? Domain.Shared.GenderType.Male : Domain.Shared.GenderType.Female,
                    BirthDay = fireMenInfo["出生年月"].ToString(),
                    Job = fireMenInfo["站内职务"].ToString(),
                    PhoneNumber = fireMenInfo["联系电话"].ToString(),
                    UnitId = unitId,
                    UpdateTime = DateTime.Now
                };
                var existFireMen = await _context.FireMen.Where(
                    f => f.Name == fireMen.Name 
                    && f.Gender == fireMen.Gender
                    && f.PhoneNumber == fireMen.PhoneNumber
                    && f.Uniacid == fireMen.Uniacid
                    && f.UnitId == fireMen.UnitId).FirstOrDefaultAsync();
                if(existFireMen == null)
                {
                    await _context.FireMen.AddAsync(fireMen);
                    await _context.SaveChangesAsync();
                } else
                {
                    // Only the job title is refreshed; the birth date and other fields of a
                    // matched member stay as stored.
                    if(existFireMen.Job != fireMen.Job)
                    {
                        existFireMen.Job = fireMen.Job;
                        _context.FireMen.Update(existFireMen);
                    }
                }
            }
            // Job title changes are only tracked inside the loop and reach the database here.
            await _context.SaveChangesAsync();
        }

        /// <summary>
        /// Each dictionary maps an equipment name to its count text and is saved after its own
        /// loop. So a name added from the standard list is found as existing when the other list
        /// repeats it, and its count is then overwritten. A match needs the same name, uniacid and
        /// unit.
        /// </summary>
        private async Task SaveEquipments(List<Dictionary<string, object>> equipmentInfos, int unitId, int uniacid)
        {
            foreach (var equipmentInfo in equipmentInfos)
            {
                foreach (var dict in equipmentInfo)
                {
                    // Names that are empty or only whitespace are skipped, so blank name cells
                    // produce no equipment.
                    if (!string.IsNullOrEmpty(dict.Key) && !string.IsNullOrWhiteSpace(dict.Key))
                    {
                        var unitEquipment = new Domain.Models.UnitEquipments.UnitEquipment
                        {
                            Uniacid = uniacid,
                            Name = dict.Key,
                            Count = GetCount(dict.Value.ToString()),
                            UpdateTime = DateTime.Now,
                            UnitId = unitId
                        };
                        var existEquipment = await _context.UnitEquipments.Where(e => e.Name == unitEquipment.Name
                            && e.Uniacid == unitEquipment.Uniacid
                            && e.UnitId == unitEquipment.UnitId).FirstOrDefaultAsync();
                        if(existEquipment == null)
                        {
                            await _context.UnitEquipments.AddAsync(unitEquipment);
                        }
                        else
                        {
                            if(existEquipment.Count != unitEquipment.Count)
                            {
                                existEquipment.Count = unitEquipment.Count;
                                _context.UnitEquipments.Update(existEquipment);
                            }
                        }
                    }
                        
                }
                await _context.SaveChangesAsync();
            }
            
        }

        /// <summary>
        /// Returns the first run of digits in the text, so 12台 gives 12 and 1.5 gives 1. Text
        /// without a digit gives 0, and a digit run too long for int makes int.Parse throw.
        /// </summary>
        private int GetCount(string countStr)
        {
            var pattern = @"\d+";
            var match = System.Text.RegularExpressions.Regex.Match(countStr, pattern);
            if (match.Success)
            {
                return int.Parse(match.Value);
            }
            return 0;
        }

    }

}
