/*
 * Imports water-source rows from an uploaded Excel file into the Water table. Execute loads the
 * upload record and its unit link, then parses the sheet into import DTOs. For each row it either
 * inserts a new entity built by BuildWater or copies selected fields onto the stored entity with
 * the same location name. Changes are saved after every row, so rows before a failing one stay
 * saved, and the exception ends the import.
 */
using EntityFramework;
using Infrastructure.Abstructions;
using Infrastructure.Converts;
using Infrastructure.Excel;
using Infrastructure.Extensions;
using Domain.Models.FileUploads;
using Domain.Models.Waters;
using Microsoft.EntityFrameworkCore;
using System;
using System.Linq;
using System.Text.RegularExpressions;
using System.Threading.Tasks;
using Application.Shared.Dtos.Waters;

namespace BackGround.Hangfire.Jobs.Waters
{
    public class ImportWaterJob : ITransientDependency, IImportWaterJob
    {
        private readonly IParser _excelParser;
        private readonly FireStationDbContext _context;
        private readonly IConverter _converter;
        public ImportWaterJob(IParser parser, 
            FireStationDbContext context, IConverter converter)
        {
            _excelParser = parser;
            _context = context;
            _converter = converter;
        }

        /// <summary>
        /// Fails before importing anything if the uploaded file or its unit link is missing.
        /// </summary>
        public async Task Execute(Guid fileId, int categoryId)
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
            // Uniacid and GroupId come from the file's unit link record, not from the sheet, so
            // every inserted row carries the same pair.
            int uniacid = fileUnit.Uniacid;
            int groupId = fileUnit.GroupId;
            var fileName = file.Path;
            // Each lookup below enumerates this set again and filters in memory. Because every row
            // is saved, a later row with the same location updates the entity that an earlier row
            // inserted.
            var waterQuery = _context.Water.AsEnumerable();
            var workBook = _excelParser.ReadExcel(fileName);
            var parseResult = _excelParser.ParseExcel<Application.Shared.Dtos.Waters.Imports.Water>(workBook);
            if (parseResult.Any())
            {
                // A blank Area means the row belongs to the last non-empty area above it. For
                // example, a row with Area "North" followed by a blank-area row gives both rows
                // locations that start with "North".
                string currentArea = string.Empty;
                foreach (var result in parseResult)
                {
                    try
                    {
                        if (!string.IsNullOrEmpty(result.Area))
                        {
                            currentArea = result.Area;
                        }
                        // The match key is area, street and position joined with no separator. So
                        // Street "AB" with Position "C" matches a stored name built from Street
                        // "A" with Position "BC".
                        var existWater = waterQuery.FirstOrDefault(w => w.LocationName == currentArea + result.Street + result.Position);
                        if (existWater == null)
                        {
                            var waterEntity = BuildWater(result, currentArea, uniacid, groupId, categoryId);
                            await _context.Water.AddAsync(waterEntity);
                        } else
                        {
                            // On update only coordinates, time, install date and status change,
                            // and a blank one keeps its stored value; owner, group, category and
                            // name stay as stored.
                            var water = BuildWater(result, currentArea, uniacid, groupId, categoryId);
                            existWater.Longitude = result.Point == null ? existWater.Longitude : water.Longitude;
                            existWater.Latitude = result.Point == null ? existWater.Latitude : water.Latitude;
                            existWater.UpdateTime = water.UpdateTime;
                            existWater.InstallDate = water.InstallDate ?? existWater.InstallDate;
                            existWater.Status = string.IsNullOrEmpty(result.WaterStatus) ? existWater.Status : water.Status;
                            _context.Water.Update(existWater);
                        }
                        await _context.SaveChangesAsync();
                    }
                    catch (Exception e)
                    {
                        throw e;
                    }
                }
            }
        }
        /// <summary>
        /// Builds a new entity from one row. Coordinates are checked here, so an unparseable point
        /// stops the whole import, on the update path as well as on insert.
        /// </summary>
        private Water BuildWater(Application.Shared.Dtos.Waters.Imports.Water waterDto, string area, int uniacid, int groupId, int categoryId)
        {
            var water = new Water
            {
                Uniacid = uniacid,
                GroupId = groupId,
                LocationName = area + waterDto.Street + waterDto.Position,
                CategoryId = categoryId,
                UpdateTime = DateTime.Now
            };
            // With no point, coordinates stay unset.
            if (waterDto.Point != null)
            {
                // When the whole string doesn't parse as a float, the first unsigned number in it
                // is used. For example, "E116.4" yields 116.4, and "30." also matches.
                var pattern = @"\d+\.?\d*";
                if (float.TryParse(waterDto.Point.EastLongitude, out var longitude))
                {
                    water.Longitude = longitude;
                } else
                {
                    var m = Regex.Match(waterDto.Point.EastLongitude, pattern);
                    if (m.Success)
                    {
                        water.Longitude = float.Parse(m.Value);
                    } else
                    {
                        // Text with no digits at all ends the import with this error.
                        throw new Exception($"经度值{waterDto.Point?.EastLongitude}有误");
                    }
                }
                if (float.TryParse(waterDto.Point.NorthLatitude, out var latitude))
                {
                    water.Latitude = latitude;
                }
                else
                {
                    var m = Regex.Match(waterDto.Point.NorthLatitude, pattern);
                    if (m.Success)
                    {
                        water.Latitude = float.Parse(m.Value);
                    } else
                    {
                        throw new Exception($"纬度值{waterDto.Point?.NorthLatitude}有误");
                    }
                }
            }
            // Install date and status are copied only when present.
            if (!string.IsNullOrEmpty(waterDto.ConstructionDate))
            {
                water.InstallDate = waterDto.ConstructionDate;
            }
            if (!string.IsNullOrEmpty(waterDto.WaterStatus))
            {
                // Order matters: the first label contains the second as a substring, so it must be
                // tested first or it would fall into the second branch. Text that matches none of
                // the three also gets status 2.
                if (waterDto.WaterStatus.Contains("不好用"))
                {
                    water.Status = 2;
                } else if (waterDto.WaterStatus.Contains("好用"))
                {
                    water.Status = 1;
                } else if (waterDto.WaterStatus.Contains("坏"))
                {
                    water.Status = 0;
                } else
                {
                    water.Status = 2;
                }
            }
            return water;
        }
    }
}
