/*
 * Imports units from an uploaded Excel workbook into the database for one file id. Execute finds
 * the uploaded file and its FileUnits link, which supply the uniacid and group id. It parses the
 * workbook into seventeen row lists, one per row type, closes it, and hands each list to its own
 * Save method in a fixed order. Each Save method gets or creates the UnitCategory named after that
 * type's sheet, then upserts one Unit per row, matched by name, area, uniacid and group id, and
 * saves after every row. All reads and writes share the one injected DbContext, and the helpers at
 * the end turn cell text into numbers.
 */
using Application.Shared.Dtos.Units.Imports;
using Domain.Models.Units;
using EntityFramework;
using Infrastructure.Abstructions;
using Infrastructure.Converts;
using Infrastructure.Excel;
using Microsoft.EntityFrameworkCore;
using NPOI.SS.UserModel;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;
using System.Threading.Tasks;

namespace BackGround.Hangfire.Jobs.Units
{
    /// <summary>
    /// Runs the whole import on one DbContext instance. GetOrAddCategory and every Save method read
    /// and write through it, so entities that a failed save leaves tracked stay in the context for
    /// later saves unless they are cleared, as SaveWelfareInstitution does.
    /// </summary>
    public class ImportUnitsJob : ITransientDependency,IImportUnitsJob
    {
        /// <summary>
        /// Opens the workbook, parses it into typed rows, and gives GetOrAddCategory the sheet name
        /// it uses as the category name.
        /// </summary>
        private readonly IParser _excelParser;
        /// <summary>
        /// Shared by every lookup and save in the job; rows are committed through it one at a time.
        /// </summary>
        private readonly FireStationDbContext _context;
        /// <summary>
        /// Used for two conversions: the level text in ConvertRegulatoryLevelToInt and the unit
        /// change to square metres in ConvertAreaSizeToInt.
        /// </summary>
        private readonly IConverter _converter;
        public ImportUnitsJob(IParser parser, FireStationDbContext context, IConverter converter)
        {
            _excelParser = parser;
            _context = context;
            _converter = converter;
        }
        /// <summary>
        /// Entry point for one uploaded file. Both lookups run before the workbook is opened, so a
        /// missing file or link fails the job with nothing written. Each Save method commits row by
        /// row, so an exception from a later category leaves in the database the rows of earlier
        /// categories and the rows the failing one had already saved; this method does not undo
        /// them.
        /// </summary>
        public async Task Execute(Guid fileId)
        {
            var file = await _context.UploadedFiles
                .Where(u => u.Id== fileId)
                .FirstOrDefaultAsync();

            // A missing upload record ends the job here with a plain Exception whose message
            // carries the id.
            if (file == null)
            {
                throw new Exception($"没有找到id为{fileId}的文件");
                
            }
            // The link row for this file provides the uniacid and group id. FirstOrDefaultAsync
            // has no ordering, so if several links exist it takes one of them.
            var fileUnit = await _context.FileUnits
                .Where(f => f.FileId == fileId)
                .FirstOrDefaultAsync();
            // Same failure path as a missing file: nothing has been read or written yet.
            if (fileUnit == null)
            {
                throw new Exception($"没有找到文件{fileId}的单位关联记录");
                
            }
            // These two values scope every category lookup and every unit match below, and they
            // are stamped on each new unit and category.
            var uniacid = fileUnit.Uniacid;
            var groupId = fileUnit.GroupId;
            // The stored path is handed to the parser as the file to open.
            var fileName = file.Path;
            // The workbook is read once and shared by all seventeen ParseExcel calls below.
            var workBook = _excelParser.ReadExcel(fileName);
            // Each call turns the workbook into a list of one row type. The same type is passed
            // later to GetOrAddCategory, where the parser's sheet name for it becomes the category
            // name, so each row list and its category stay paired by type.
            var industrialEnterprises = _excelParser.ParseExcel<IndustrialEnterprise>(workBook);
            var tallBuildings = _excelParser.ParseExcel<TallBuilding>(workBook);
            var underGrounds = _excelParser.ParseExcel<UnderGround>(workBook);
            var hotels = _excelParser.ParseExcel<Hotel>(workBook);
            var others = _excelParser.ParseExcel<Other>(workBook);
            var welfareInstitutions = _excelParser.ParseExcel<WelfareInstitution>(workBook);
            var stateOrgans = _excelParser.ParseExcel<StateOrgan>(workBook);
            var bPCs = _excelParser.ParseExcel<BPC>(workBook);
            var schools = _excelParser.ParseExcel<School>(workBook);
            var medicalInstitutions = _excelParser.ParseExcel<MedicalInstitution>(workBook);
            var publicEntertainments = _excelParser.ParseExcel<PublicEntertainment>(workBook);
            var markets = _excelParser.ParseExcel<Market>(workBook);
            var inflammableAndExplosiveProductionUnits = _excelParser.ParseExcel<InflammableAndExplosiveProductionUnit>(workBook);
            var inflammableAndExplosiveStores = _excelParser.ParseExcel<InflammableAndExplosiveStore>(workBook);
            var gasStations = _excelParser.ParseExcel<GasStation>(workBook);
            var liquefiedGasStations = _excelParser.ParseExcel<LiquefiedGasStation>(workBook);
            var storages = _excelParser.ParseExcel<Storage>(workBook);
            // Closed once every list is built and before any database work starts; the saves below
            // use only the in-memory lists.
            workBook.Close();


            // Categories are processed in this order. New categories take ascending Sort values in
            // the same order, and an exception from any Save method skips every method after it.
            // The unit match ignores category, so a unit whose name and area appear in two sheets
            // ends in the category saved later: a row in both the hotel and the other sheet is
            // written by SaveHotels, then moved by SaveOthers.
            await SaveIndustrialEnterprises(industrialEnterprises, uniacid, groupId);
            await SaveTallBuildings(tallBuildings, uniacid, groupId);
            await SaveUnderGrounds(underGrounds, uniacid, groupId);
            await SaveHotels(hotels, uniacid, groupId);
            await SaveOthers(others, uniacid, groupId);
            await SaveWelfareInstitution(welfareInstitutions, uniacid, groupId);
            await SaveStateOrgans(stateOrgans, uniacid, groupId);
            await SaveBPCs(bPCs, uniacid, groupId);
            await SaveSchools(schools, uniacid, groupId);
            await SaveMedicalInstitutions(medicalInstitutions, uniacid, groupId);
            await SavePublicEntertainments(publicEntertainments, uniacid, groupId);
            await SaveMarkets(markets, uniacid, groupId);
            await SaveInflammableAndExplosiveProductionUnits(inflammableAndExplosiveProductionUnits, uniacid, groupId);
            await SaveInflammableAndExplosiveStores(inflammableAndExplosiveStores, uniacid, groupId);
            await SaveGasStation(gasStations, uniacid, groupId);
            await SaveLiquefiedGasStations(liquefiedGasStations, uniacid, groupId);
            await SaveStorages(storages, uniacid, groupId);

            // Writes whatever is still tracked after the last category; each Save method has
            // already committed its own rows.
            await _context.SaveChangesAsync();

        }

        /// <summary>
        /// Upserts storage rows. The category is resolved once before the loop, and its Id is
        /// reused for every row. Each row costs one query and one save. The save per row matters
        /// because the lookup goes to the database: a later row with the same name and area in this
        /// sheet then finds the unit just inserted and updates it instead of adding a second one,
        /// so the last duplicate row wins.
        /// </summary>
        private async Task SaveStorages(List<Storage> storages, int uniacid, int groupId)
        {
            var existCategory = await GetOrAddCategory(typeof(Storage), groupId, uniacid);

            // Base query reused for every row; each Where below builds and runs a new query.
            var unitQuery = _context.Units.AsQueryable();
            foreach (var storage in storages)
            {
                // The key is name, area, uniacid and group id, not category, so a unit filed under
                // any category can match and be moved into this one. If several units already
                // share the key, one of them is taken.
                var existUnit = await unitQuery.Where(u => u.Name == storage.Name && u.LocationName == storage.Area && u.Uniacid == uniacid && u.GroupId == groupId).FirstOrDefaultAsync();
                if (existUnit == null)
                {
                    // The uniacid and group id come from the FileUnits link and the other fields
                    // from the row. Survey.Area goes through ConvertAreaSizeToInt, and a row
                    // without a safety contact leaves both principal fields null.
                    var unit = new Unit()
                    {
                        Uniacid = uniacid,
                        GroupId = groupId,
                        CategoryId = existCategory.Id,
                        LocationName = storage.Area,
                        Name = storage.Name,
                        SuperviseLevel = ConvertRegulatoryLevelToInt(storage.RegulatoryLevel),
                        PrincipalName = storage.PersonInChargeOfSafetyInfo?.Name,
                        PrincipalPhoneNum = storage.PersonInChargeOfSafetyInfo?.Phone,
                        UseArea = ConvertAreaSizeToInt(storage.Survey.Area),
                        UpdateTime = DateTime.Now,
                        Longitude=ParseGeoPoints(storage.Longitude),
                        Latitude=ParseGeoPoints(storage.Latitude)
                    };
                    // Only tracked at this point; the save at the end of the iteration inserts it.
                    _ = await _context.Units.AddAsync(unit);
                }
                else
                {
                    // Every imported field is overwritten from the row, including setting the
                    // principal fields to null when the row has no safety contact. Fields this
                    // sheet does not import, such as PeopleNum, keep their stored values.
                    existUnit.CategoryId = existCategory.Id;
                    existUnit.LocationName = storage.Area;
                    existUnit.Name = storage.Name;
                    // An unreadable level throws out of the loop and ends the job; the earlier
                    // rows of this sheet remain saved.
                    existUnit.SuperviseLevel = ConvertRegulatoryLevelToInt(storage.RegulatoryLevel);
                    existUnit.PrincipalName = storage.PersonInChargeOfSafetyInfo?.Name;
                    existUnit.PrincipalPhoneNum = storage.PersonInChargeOfSafetyInfo?.Phone;
                    existUnit.UseArea = ConvertAreaSizeToInt(storage.Survey.Area);
                    // Local time of the import, set on both insert and update.
                    existUnit.UpdateTime = DateTime.Now;
                    existUnit.Longitude = ParseGeoPoints(storage.Longitude);
                    existUnit.Latitude = ParseGeoPoints(storage.Latitude);
                    // The unit came from a tracking query and is already tracked; Update marks it
                    // Modified, so all its columns are written on save.
                    _context.Units.Update(existUnit);
                }
                // Committed per row so that the next row's lookup can see this unit.
                await _context.SaveChangesAsync();
            }
        }

        /// <summary>
        /// Same per-row upsert as SaveStorages, but no area is read. New units get no UseArea, and
        /// the update branch leaves an existing unit's UseArea as it was, where SaveStorages
        /// overwrites it.
        /// </summary>
        private async Task SaveLiquefiedGasStations(List<LiquefiedGasStation> gasStations, int uniacid, int groupId)
        {
            var existCategory = await GetOrAddCategory(typeof(LiquefiedGasStation), groupId, uniacid);

            var unitQuery = _context.Units.AsQueryable();
            foreach (var gasStation in gasStations)
            {
                // Matched only within this uniacid and group, but across categories, so a station
                // already filed under another category is moved here by the update branch.
                var existUnit = await unitQuery.Where(u => u.Name == gasStation.Name && u.LocationName == gasStation.Area && u.Uniacid == uniacid && u.GroupId == groupId).FirstOrDefaultAsync();
                if (existUnit == null)
                {
                    // Longitude and Latitude become 0 when the cell does not parse; see
                    // ParseGeoPoints.
                    var unit = new Unit()
                    {
                        Uniacid = uniacid,
                        GroupId = groupId,
                        CategoryId = existCategory.Id,
                        LocationName = gasStation.Area,
                        Name = gasStation.Name,
                        SuperviseLevel = ConvertRegulatoryLevelToInt(gasStation.RegulatoryLevel),
                        PrincipalName = gasStation.PersonInChargeOfSafetyInfo?.Name,
                        PrincipalPhoneNum = gasStation.PersonInChargeOfSafetyInfo?.Phone,
                        UpdateTime = DateTime.Now,
                        Longitude = ParseGeoPoints(gasStation.Longitude),
                        Latitude = ParseGeoPoints(gasStation.Latitude)
                    };
                    // Inserted by the save at the end of this iteration.
                    _ = await _context.Units.AddAsync(unit);
                }
                else
                {
                    // The category is reassigned even when the unit was already in it; nothing
                    // checks the old value.
                    existUnit.CategoryId = existCategory.Id;
                    existUnit.LocationName = gasStation.Area;
                    existUnit.Name = gasStation.Name;
                    existUnit.SuperviseLevel = ConvertRegulatoryLevelToInt(gasStation.RegulatoryLevel);
                    existUnit.PrincipalName = gasStation.PersonInChargeOfSafetyInfo?.Name;
                    existUnit.PrincipalPhoneNum = gasStation.PersonInChargeOfSafetyInfo?.Phone;
                    existUnit.UpdateTime = DateTime.Now;
                    existUnit.Longitude = ParseGeoPoints(gasStation.Longitude);
                    existUnit.Latitude = ParseGeoPoints(gasStation.Latitude);
                    _context.Units.Update(existUnit);
                }
                // Per-row commit, as in SaveStorages.
                await _context.SaveChangesAsync();
            }
        }
        /// <summary>
        /// Same fields as SaveLiquefiedGasStations; only the row type and category differ. Because
        /// the match ignores category, a station listed on both sheets becomes one unit, and
        /// Execute runs this method first, so that unit finishes in the liquefied gas category.
        /// </summary>
        private async Task SaveGasStation(List<GasStation> gasStations, int uniacid, int groupId)
        {
            var existCategory = await GetOrAddCategory(typeof(GasStation), groupId, uniacid);

            var unitQuery = _context.Units.AsQueryable();
            foreach (var gasStation in gasStations)
            {
                // The same lookup runs once per row, so a sheet of n rows costs n queries and n
                // saves.
                var existUnit = await unitQuery.Where(u => u.Name == gasStation.Name && u.LocationName == gasStation.Area && u.Uniacid == uniacid && u.GroupId == groupId).FirstOrDefaultAsync();
                if (existUnit == null)
                {
                    var unit = new Unit()
                    {
                        Uniacid = uniacid,
                        GroupId = groupId,
                        CategoryId = existCategory.Id,
                        LocationName = gasStation.Area,
                        Name = gasStation.Name,
                        SuperviseLevel = ConvertRegulatoryLevelToInt(gasStation.RegulatoryLevel),
                        PrincipalName = gasStation.PersonInChargeOfSafetyInfo?.Name,
                        PrincipalPhoneNum = gasStation.PersonInChargeOfSafetyInfo?.Phone,
                        Longitude = ParseGeoPoints(gasStation.Longitude),
                        Latitude = ParseGeoPoints(gasStation.Latitude),
                        UpdateTime = DateTime.Now
                    };
                    // Tracked only; inserted by the save below.
                    _ = await _context.Units.AddAsync(unit);
                }
                else
                {
                    existUnit.CategoryId = existCategory.Id;
                    existUnit.LocationName = gasStation.Area;
                    existUnit.Name = gasStation.Name;
                    existUnit.SuperviseLevel = ConvertRegulatoryLevelToInt(gasStation.RegulatoryLevel);
                    existUnit.PrincipalName = gasStation.PersonInChargeOfSafetyInfo?.Name;
                    existUnit.PrincipalPhoneNum = gasStation.PersonInChargeOfSafetyInfo?.Phone;
                    // Refreshed on each import, even when no other value changed.
                    existUnit.UpdateTime = DateTime.Now;
                    existUnit.Longitude = ParseGeoPoints(gasStation.Longitude);
                    existUnit.Latitude = ParseGeoPoints(gasStation.Latitude);
                    _context.Units.Update(existUnit);
                }
                // Commits this row alone; an exception here ends the loop with the earlier rows
                // kept.
                await _context.SaveChangesAsync();
            }
        }

        /// <summary>
        /// Upserts as SaveStorages does, with UseArea from Survey.Area. Area text in a unit
        /// ConvertAreaSizeToInt does not recognise throws and ends the job, with the rows already
        /// committed left in place.
        /// </summary>
        private async Task SaveInflammableAndExplosiveStores(List<InflammableAndExplosiveStore> inflammableAndExplosiveStores, int uniacid, int groupId)
        {
            // Resolved once; the returned category's Id goes on every row of this sheet.
            var existCategory = await GetOrAddCategory(typeof(InflammableAndExplosiveStore), groupId, uniacid);
            var unitQuery = _context.Units.AsQueryable();
            foreach (var inflammableAndExplosiveStore in inflammableAndExplosiveStores)
            {
                // A unit already in the production-unit category with the same name and area is
                // matched here and moved to this category.
                var existUnit = await unitQuery.Where(u => u.Name == inflammableAndExplosiveStore.Name && u.LocationName == inflammableAndExplosiveStore.Area && u.Uniacid == uniacid && u.GroupId == groupId).FirstOrDefaultAsync();
                if (existUnit == null)
                {
                    var unit = new Unit()
                    {
                        Uniacid = uniacid,
                        GroupId = groupId,
                        CategoryId = existCategory.Id,
                        LocationName = inflammableAndExplosiveStore.Area,
                        Name = inflammableAndExplosiveStore.Name,
                        SuperviseLevel = ConvertRegulatoryLevelToInt(inflammableAndExplosiveStore.RegulatoryLevel),
                        PrincipalName = inflammableAndExplosiveStore.PersonInChargeOfSafetyInfo?.Name,
                        PrincipalPhoneNum = inflammableAndExplosiveStore.PersonInChargeOfSafetyInfo?.Phone,
                        UseArea = ConvertAreaSizeToInt(inflammableAndExplosiveStore.Survey.Area),
                        Longitude = ParseGeoPoints(inflammableAndExplosiveStore.Longitude),
                        Latitude = ParseGeoPoints(inflammableAndExplosiveStore.Latitude),
                        UpdateTime = DateTime.Now
                    };
                    _ = await _context.Units.AddAsync(unit);
                }
                else
                {
                    existUnit.CategoryId = existCategory.Id;
                    existUnit.LocationName = inflammableAndExplosiveStore.Area;
                    existUnit.Name = inflammableAndExplosiveStore.Name;
                    existUnit.SuperviseLevel = ConvertRegulatoryLevelToInt(inflammableAndExplosiveStore.RegulatoryLevel);
                    existUnit.PrincipalName = inflammableAndExplosiveStore.PersonInChargeOfSafetyInfo?.Name;
                    existUnit.PrincipalPhoneNum = inflammableAndExplosiveStore.PersonInChargeOfSafetyInfo?.Phone;
                    // A blank area cell gives 0 here, replacing any stored value.
                    existUnit.UseArea = ConvertAreaSizeToInt(inflammableAndExplosiveStore.Survey.Area);
                    existUnit.UpdateTime = DateTime.Now;
                    existUnit.Longitude = ParseGeoPoints(inflammableAndExplosiveStore.Longitude);
                    existUnit.Latitude = ParseGeoPoints(inflammableAndExplosiveStore.Latitude);
                    _context.Units.Update(existUnit);
                }
                // Per-row commit so that duplicate rows in the sheet update one unit.
                await _context.SaveChangesAsync();
            }
        }

        /// <summary>
        /// Same fields and flow as SaveInflammableAndExplosiveStores. It runs just before that
        /// method in Execute, so a unit present on both sheets finishes in the stores category.
        /// </summary>
        private async Task SaveInflammableAndExplosiveProductionUnits(List<InflammableAndExplosiveProductionUnit> inflammableAndExplosiveProductionUnits, int uniacid, int groupId)
        {
            // Created on the first import for this uniacid and group, then found again by its
            // trimmed sheet name.
            var existCategory = await GetOrAddCategory(typeof(InflammableAndExplosiveProductionUnit), groupId, uniacid);

            var unitQuery = _context.Units.AsQueryable();
            foreach (var inflammableAndExplosiveProductionUnit in inflammableAndExplosiveProductionUnits)
            {
                // Name and area must match the stored text exactly, under the database's
                // comparison rules, for the row to update a unit instead of adding one.
                var existUnit = await unitQuery.Where(u => u.Name == inflammableAndExplosiveProductionUnit.Name && u.LocationName == inflammableAndExplosiveProductionUnit.Area && u.Uniacid == uniacid && u.GroupId == groupId).FirstOrDefaultAsync();
                if (existUnit == null)
                {
                    var unit = new Unit()
                    {
                        Uniacid = uniacid,
                        GroupId = groupId,
                        CategoryId = existCategory.Id,
                        LocationName = inflammableAndExplosiveProductionUnit.Area,
                        Name = inflammableAndExplosiveProductionUnit.Name,
                        SuperviseLevel = ConvertRegulatoryLevelToInt(inflammableAndExplosiveProductionUnit.RegulatoryLevel),
                        PrincipalName = inflammableAndExplosiveProductionUnit.PersonInChargeOfSafetyInfo?.Name,
                        PrincipalPhoneNum = inflammableAndExplosiveProductionUnit.PersonInChargeOfSafetyInfo?.Phone,
                        UseArea = ConvertAreaSizeToInt(inflammableAndExplosiveProductionUnit.Survey.Area),
                        Longitude = ParseGeoPoints(inflammableAndExplosiveProductionUnit.Longitude),
                        Latitude = ParseGeoPoints(inflammableAndExplosiveProductionUnit.Latitude),
                        UpdateTime = DateTime.Now
                    };
                    // Tracked only; the save below inserts it.
                    _ = await _context.Units.AddAsync(unit);
                }
                else
                {
                    existUnit.CategoryId = existCategory.Id;
                    existUnit.LocationName = inflammableAndExplosiveProductionUnit.Area;
                    existUnit.Name = inflammableAndExplosiveProductionUnit.Name;
                    existUnit.SuperviseLevel = ConvertRegulatoryLevelToInt(inflammableAndExplosiveProductionUnit.RegulatoryLevel);
                    existUnit.PrincipalName = inflammableAndExplosiveProductionUnit.PersonInChargeOfSafetyInfo?.Name;
                    existUnit.PrincipalPhoneNum = inflammableAndExplosiveProductionUnit.PersonInChargeOfSafetyInfo?.Phone;
                    // Overwrites UseArea on every import.
                    existUnit.UseArea = ConvertAreaSizeToInt(inflammableAndExplosiveProductionUnit.Survey.Area);
                    existUnit.UpdateTime = DateTime.Now;
                    existUnit.Longitude = ParseGeoPoints(inflammableAndExplosiveProductionUnit.Longitude);
                    existUnit.Latitude = ParseGeoPoints(inflammableAndExplosiveProductionUnit.Latitude);
                    _context.Units.Update(existUnit);
                }
                // Commits this row before the next lookup.
                await _context.SaveChangesAsync();
            }
        }

        /// <summary>
        /// Upserts market rows with UseArea from Survey.Area, otherwise as SaveStorages. It runs
        /// after SavePublicEntertainments and before the two inflammable sheets, so a name and area
        /// shared with any of them ends in whichever of those runs last.
        /// </summary>
        private async Task SaveMarkets(List<Market> markets, int uniacid, int groupId)
        {
            // The category lookup uses the parser's sheet name for Market, trimmed.
            var existCategory = await GetOrAddCategory(typeof(Market), groupId, uniacid);

            var unitQuery = _context.Units.AsQueryable();
            foreach (var market in markets)
            {
                // Runs once per row against the database.
                var existUnit = await unitQuery.Where(u => u.Name == market.Name && u.LocationName == market.Area && u.Uniacid == uniacid && u.GroupId == groupId).FirstOrDefaultAsync();
                if (existUnit == null)
                {
                    var unit = new Unit()
                    {
                        Uniacid = uniacid,
                        GroupId = groupId,
                        CategoryId = existCategory.Id,
                        LocationName = market.Area,
                        Name = market.Name,
                        SuperviseLevel = ConvertRegulatoryLevelToInt(market.RegulatoryLevel),
                        PrincipalName = market.PersonInChargeOfSafetyInfo?.Name,
                        PrincipalPhoneNum = market.PersonInChargeOfSafetyInfo?.Phone,
                        UseArea = ConvertAreaSizeToInt(market.Survey.Area),
                        Longitude = ParseGeoPoints(market.Longitude),
                        Latitude = ParseGeoPoints(market.Latitude),
                        UpdateTime = DateTime.Now
                    };
                    // Inserted by the per-row save below.
                    _ = await _context.Units.AddAsync(unit);
                }
                else
                {
                    existUnit.CategoryId = existCategory.Id;
                    existUnit.LocationName = market.Area;
                    existUnit.Name = market.Name;
                    existUnit.SuperviseLevel = ConvertRegulatoryLevelToInt(market.RegulatoryLevel);
                    existUnit.PrincipalName = market.PersonInChargeOfSafetyInfo?.Name;
                    existUnit.PrincipalPhoneNum = market.PersonInChargeOfSafetyInfo?.Phone;
                    // An area cell in an unrecognised unit throws here and stops the job.
                    existUnit.UseArea = ConvertAreaSizeToInt(market.Survey.Area);
                    existUnit.UpdateTime = DateTime.Now;
                    existUnit.Longitude = ParseGeoPoints(market.Longitude);
                    existUnit.Latitude = ParseGeoPoints(market.Latitude);
                    _context.Units.Update(existUnit);
                }
                // Per-row commit, as in SaveStorages.
                await _context.SaveChangesAsync();
            }
        }

        /// <summary>
        /// Same upsert and fields as SaveMarkets; it runs just before that method in Execute.
        /// </summary>
        private async Task SavePublicEntertainments(List<PublicEntertainment> publicEntertainments, int uniacid, int groupId)
        {
            // Resolved before the loop; a new category is saved at once so its Id exists for the
            // units.
            var existCategory = await GetOrAddCategory(typeof(PublicEntertainment), groupId, uniacid);
            var unitQuery = _context.Units.AsQueryable();
            foreach (var publicEntertainment in publicEntertainments)
            {
                // Lookup per row within this uniacid and group, ignoring category.
                var existUnit = await unitQuery.Where(u => u.Name == publicEntertainment.Name && u.LocationName == publicEntertainment.Area && u.Uniacid == uniacid && u.GroupId == groupId).FirstOrDefaultAsync();
                if (existUnit == null)
                {
                    var unit = new Unit()
                    {
                        Uniacid = uniacid,
                        GroupId = groupId,
                        CategoryId = existCategory.Id,
                        LocationName = publicEntertainment.Area,
                        Name = publicEntertainment.Name,
                        SuperviseLevel = ConvertRegulatoryLevelToInt(publicEntertainment.RegulatoryLevel),
                        PrincipalName = publicEntertainment.PersonInChargeOfSafetyInfo?.Name,
                        PrincipalPhoneNum = publicEntertainment.PersonInChargeOfSafetyInfo?.Phone,
                        UseArea = ConvertAreaSizeToInt(publicEntertainment.Survey.Area),
                        Longitude = ParseGeoPoints(publicEntertainment.Longitude),
                        Latitude = ParseGeoPoints(publicEntertainment.Latitude),
                        UpdateTime = DateTime.Now
                    };
                    // Tracked only until the save below.
                    _ = await _context.Units.AddAsync(unit);
                }
                else
                {
                    existUnit.CategoryId = existCategory.Id;
                    existUnit.LocationName = publicEntertainment.Area;
                    existUnit.Name = publicEntertainment.Name;
                    existUnit.SuperviseLevel = ConvertRegulatoryLevelToInt(publicEntertainment.RegulatoryLevel);
                    existUnit.PrincipalName = publicEntertainment.PersonInChargeOfSafetyInfo?.Name;
                    existUnit.PrincipalPhoneNum = publicEntertainment.PersonInChargeOfSafetyInfo?.Phone;
                    // Overwrites UseArea; a blank cell stores 0.
                    existUnit.UseArea = ConvertAreaSizeToInt(publicEntertainment.Survey.Area);
                    existUnit.UpdateTime = DateTime.Now;
                    existUnit.Longitude = ParseGeoPoints(publicEntertainment.Longitude);
                    existUnit.Latitude = ParseGeoPoints(publicEntertainment.Latitude);
                    _context.Units.Update(existUnit);
                }
                // Commits this row so that later duplicates find it.
                await _context.SaveChangesAsync();
            }
        }

        /// <summary>
        /// Same fields as SaveMarkets. It runs after SaveSchools, and this update branch does not
        /// write PeopleNum, so a unit matched on both sheets keeps the school's student count.
        /// </summary>
        private async Task SaveMedicalInstitutions(List<MedicalInstitution> medicalInstitutions, int uniacid, int groupId)
        {
            // One category per sheet type, scoped to this uniacid and group.
            var existCategory = await GetOrAddCategory(typeof(MedicalInstitution), groupId, uniacid);

            var unitQuery = _context.Units.AsQueryable();
            foreach (var medicalInstitution in medicalInstitutions)
            {
                // Per-row database lookup on name, area, uniacid and group id.
                var existUnit = await unitQuery.Where(u => u.Name == medicalInstitution.Name && u.LocationName == medicalInstitution.Area && u.Uniacid == uniacid && u.GroupId == groupId).FirstOrDefaultAsync();
                if (existUnit == null)
                {
                    var unit = new Unit()
                    {
                        Uniacid = uniacid,
                        GroupId = groupId,
                        CategoryId = existCategory.Id,
                        LocationName = medicalInstitution.Area,
                        Name = medicalInstitution.Name,
                        SuperviseLevel = ConvertRegulatoryLevelToInt(medicalInstitution.RegulatoryLevel),
                        PrincipalName = medicalInstitution.PersonInChargeOfSafetyInfo?.Name,
                        PrincipalPhoneNum = medicalInstitution.PersonInChargeOfSafetyInfo?.Phone,
                        UseArea = ConvertAreaSizeToInt(medicalInstitution.Survey.Area),
                        UpdateTime = DateTime.Now,
                        Longitude = ParseGeoPoints(medicalInstitution.Longitude),
                        Latitude = ParseGeoPoints(medicalInstitution.Latitude)
                    };
                    // Inserted by the save below.
                    _ = await _context.Units.AddAsync(unit);
                }
                else
                {
                    existUnit.CategoryId = existCategory.Id;
                    existUnit.LocationName = medicalInstitution.Area;
                    existUnit.Name = medicalInstitution.Name;
                    existUnit.SuperviseLevel = ConvertRegulatoryLevelToInt(medicalInstitution.RegulatoryLevel);
                    existUnit.PrincipalName = medicalInstitution.PersonInChargeOfSafetyInfo?.Name;
                    existUnit.PrincipalPhoneNum = medicalInstitution.PersonInChargeOfSafetyInfo?.Phone;
                    // UseArea comes from Survey.Area, as on most sheets.
                    existUnit.UseArea = ConvertAreaSizeToInt(medicalInstitution.Survey.Area);
                    existUnit.UpdateTime = DateTime.Now;
                    existUnit.Longitude = ParseGeoPoints(medicalInstitution.Longitude);
                    existUnit.Latitude = ParseGeoPoints(medicalInstitution.Latitude);
                    _context.Units.Update(existUnit);
                }
                // Per-row commit.
                await _context.SaveChangesAsync();
            }
        }

        /// <summary>
        /// Besides the usual fields, fills PeopleNum from the survey's student count through
        /// ConvertPeopleCount. That helper has no fallback, unlike the area and coordinate helpers:
        /// a blank or non-numeric count throws and stops the job.
        /// </summary>
        private async Task SaveSchools(List<School> schools, int uniacid, int groupId)
        {
            // Resolved once for the whole sheet.
            var existCategory = await GetOrAddCategory(typeof(School), groupId, uniacid);

            var unitQuery = _context.Units.AsQueryable();
            foreach (var school in schools)
            {
                // Matches across categories, like the other sheets.
                var existUnit = await unitQuery.Where(u => u.Name == school.Name && u.LocationName == school.Area && u.Uniacid == uniacid && u.GroupId == groupId).FirstOrDefaultAsync();
                if (existUnit == null)
                {
                    var unit = new Unit()
                    {
                        Uniacid = uniacid,
                        GroupId = groupId,
                        CategoryId = existCategory.Id,
                        LocationName = school.Area,
                        Name = school.Name,
                        SuperviseLevel = ConvertRegulatoryLevelToInt(school.RegulatoryLevel),
                        PrincipalName = school.PersonInChargeOfSafetyInfo?.Name,
                        PrincipalPhoneNum = school.PersonInChargeOfSafetyInfo?.Phone,
                        UseArea = ConvertAreaSizeToInt(school.Survey.Area),
                        PeopleNum = ConvertPeopleCount(school.Survey.StudentCount),
                        Longitude = ParseGeoPoints(school.Longitude),
                        Latitude = ParseGeoPoints(school.Latitude),
                        UpdateTime = DateTime.Now
                    };
                    // Inserted by the save below.
                    _ = await _context.Units.AddAsync(unit);
                }
                else
                {
                    existUnit.CategoryId = existCategory.Id;
                    existUnit.LocationName = school.Area;
                    existUnit.Name = school.Name;
                    existUnit.SuperviseLevel = ConvertRegulatoryLevelToInt(school.RegulatoryLevel);
                    existUnit.PrincipalName = school.PersonInChargeOfSafetyInfo?.Name;
                    existUnit.PrincipalPhoneNum = school.PersonInChargeOfSafetyInfo?.Phone;
                    existUnit.UseArea = ConvertAreaSizeToInt(school.Survey.Area);
                    // PeopleNum is also overwritten on update. A count above 32767 does not fit in
                    // a short, so short.Parse throws OverflowException.
                    existUnit.PeopleNum = ConvertPeopleCount(school.Survey.StudentCount);
                    existUnit.UpdateTime = DateTime.Now;
                    existUnit.Longitude = ParseGeoPoints(school.Longitude);
                    existUnit.Latitude = ParseGeoPoints(school.Latitude);
                    _context.Units.Update(existUnit);
                }
                // Per-row commit.
                await _context.SaveChangesAsync();
            }
        }

        /// <summary>
        /// Same fields as SaveStateOrgans. The update branch sets the same values in a different
        /// statement order, which changes nothing because all are written in one save.
        /// </summary>
        private async Task SaveBPCs(List<BPC> bPCs, int uniacid, int groupId)
        {
            // Category for this sheet, looked up or created before any row.
            var existCategory = await GetOrAddCategory(typeof(BPC), groupId, uniacid);
            var unitQuery = _context.Units.AsQueryable();
            foreach (var bpc in bPCs)
            {
                // Per-row lookup, ignoring category.
                var existUnit = await unitQuery.Where(u => u.Name == bpc.Name && u.LocationName == bpc.Area && u.Uniacid == uniacid && u.GroupId == groupId).FirstOrDefaultAsync();
                if (existUnit == null)
                {
                    var unit = new Unit()
                    {
                        Uniacid = uniacid,
                        GroupId = groupId,
                        CategoryId = existCategory.Id,
                        LocationName = bpc.Area,
                        Name = bpc.Name,
                        SuperviseLevel = ConvertRegulatoryLevelToInt(bpc.RegulatoryLevel),
                        PrincipalName = bpc.PersonInChargeOfSafetyInfo?.Name,
                        PrincipalPhoneNum = bpc.PersonInChargeOfSafetyInfo?.Phone,
                        UseArea = ConvertAreaSizeToInt(bpc.Survey.Area),
                        Longitude = ParseGeoPoints(bpc.Longitude),
                        Latitude = ParseGeoPoints(bpc.Latitude),
                        UpdateTime = DateTime.Now
                    };
                    // Tracked only until the save below.
                    _ = await _context.Units.AddAsync(unit);
                }
                else
                {
                    existUnit.CategoryId = existCategory.Id;
                    existUnit.LocationName = bpc.Area;
                    existUnit.Name = bpc.Name;
                    existUnit.SuperviseLevel = ConvertRegulatoryLevelToInt(bpc.RegulatoryLevel);
                    existUnit.PrincipalName = bpc.PersonInChargeOfSafetyInfo?.Name;
                    existUnit.PrincipalPhoneNum = bpc.PersonInChargeOfSafetyInfo?.Phone;
                    // UseArea from Survey.Area, overwritten on every import.
                    existUnit.UseArea = ConvertAreaSizeToInt(bpc.Survey.Area);
                    existUnit.Longitude = ParseGeoPoints(bpc.Longitude);
                    existUnit.Latitude = ParseGeoPoints(bpc.Latitude);
                    existUnit.UpdateTime = DateTime.Now;
                    _context.Units.Update(existUnit);
                }
                // Per-row commit.
                await _context.SaveChangesAsync();
            }
        }

        /// <summary>
        /// Upserts as SaveMarkets does. It runs right after SaveWelfareInstitution in Execute, so
        /// it never runs when that method throws its collected errors.
        /// </summary>
        private async Task SaveStateOrgans(List<StateOrgan> stateOrgans, int uniacid, int groupId)
        {
            // Looked up or created once before the loop.
            var existCategory = await GetOrAddCategory(typeof(StateOrgan), groupId, uniacid);

            var unitQuery = _context.Units.AsQueryable();
            foreach (var stateOrgan in stateOrgans)
            {
                // One database query per row.
                var existUnit = await unitQuery.Where(u => u.Name == stateOrgan.Name && u.LocationName == stateOrgan.Area && u.Uniacid == uniacid && u.GroupId == groupId).FirstOrDefaultAsync();
                if (existUnit == null)
                {
                    var unit = new Unit()
                    {
                        Uniacid = uniacid,
                        GroupId = groupId,
                        CategoryId = existCategory.Id,
                        LocationName = stateOrgan.Area,
                        Name = stateOrgan.Name,
                        SuperviseLevel = ConvertRegulatoryLevelToInt(stateOrgan.RegulatoryLevel),
                        PrincipalName = stateOrgan.PersonInChargeOfSafetyInfo?.Name,
                        PrincipalPhoneNum = stateOrgan.PersonInChargeOfSafetyInfo?.Phone,
                        UseArea = ConvertAreaSizeToInt(stateOrgan.Survey.Area),
                        Longitude = ParseGeoPoints(stateOrgan.Longitude),
                        Latitude = ParseGeoPoints(stateOrgan.Latitude),
                        UpdateTime = DateTime.Now
                    };
                    // Inserted by the save below.
                    _ = await _context.Units.AddAsync(unit);
                }
                else
                {
                    existUnit.CategoryId = existCategory.Id;
                    existUnit.LocationName = stateOrgan.Area;
                    existUnit.Name = stateOrgan.Name;
                    existUnit.SuperviseLevel = ConvertRegulatoryLevelToInt(stateOrgan.RegulatoryLevel);
                    existUnit.PrincipalName = stateOrgan.PersonInChargeOfSafetyInfo?.Name;
                    existUnit.PrincipalPhoneNum = stateOrgan.PersonInChargeOfSafetyInfo?.Phone;
                    // A blank area cell gives 0.
                    existUnit.UseArea = ConvertAreaSizeToInt(stateOrgan.Survey.Area);
                    existUnit.UpdateTime = DateTime.Now;
                    existUnit.Longitude = ParseGeoPoints(stateOrgan.Longitude);
                    existUnit.Latitude = ParseGeoPoints(stateOrgan.Latitude);
                    _context.Units.Update(existUnit);
                }
                // Per-row commit.
                await _context.SaveChangesAsync();
            }
        }

        /// <summary>
        /// Unlike the other categories, a failed save here does not stop the loop: the row is
        /// dropped, the next row is saved, and the errors are thrown after the last row.
        /// </summary>
        private async Task SaveWelfareInstitution(List<WelfareInstitution> welfareInstitutions, int uniacid, int groupId)
        {
            // One message per failed save; the list is checked after the loop.
            var errorMessages = new List<string>();
            // Resolved before the loop and used only for its Id, so detaching it later in the
            // catch does not affect the remaining rows.
            var existCategory = await GetOrAddCategory(typeof(WelfareInstitution), groupId, uniacid);
            var unitQuery = _context.Units.AsQueryable();
            foreach (var welfareInstitution in welfareInstitutions)
            {
                // Because failed rows are dropped from the tracker, this lookup sees only rows
                // that were committed.
                var existUnit = await unitQuery.Where(u => u.Name == welfareInstitution.Name && u.LocationName == welfareInstitution.Area && u.Uniacid == uniacid && u.GroupId == groupId).FirstOrDefaultAsync();
                if (existUnit == null)
                {
                    var unit = new Unit()
                    {
                        Uniacid = uniacid,
                        GroupId = groupId,
                        CategoryId = existCategory.Id,
                        LocationName = welfareInstitution.Area,
                        Name = welfareInstitution.Name,
                        SuperviseLevel = ConvertRegulatoryLevelToInt(welfareInstitution.RegulatoryLevel),
                        PrincipalName = welfareInstitution.PersonInChargeOfSafetyInfo?.Name,
                        PrincipalPhoneNum = welfareInstitution.PersonInChargeOfSafetyInfo?.Phone,
                        UseArea = ConvertAreaSizeToInt(welfareInstitution.Survey.Area),
                        Longitude = ParseGeoPoints(welfareInstitution.Longitude),
                        Latitude = ParseGeoPoints(welfareInstitution.Latitude),
                        UpdateTime = DateTime.Now
                    };
                    // Inserted by the guarded save below.
                    _ = await _context.Units.AddAsync(unit);
                }
                else
                {
                    existUnit.CategoryId = existCategory.Id;
                    existUnit.LocationName = welfareInstitution.Area;
                    existUnit.Name = welfareInstitution.Name;
                    existUnit.SuperviseLevel = ConvertRegulatoryLevelToInt(welfareInstitution.RegulatoryLevel);
                    existUnit.PrincipalName = welfareInstitution.PersonInChargeOfSafetyInfo?.Name;
                    existUnit.PrincipalPhoneNum = welfareInstitution.PersonInChargeOfSafetyInfo?.Phone;
                    // An area-conversion error here is outside the try and still ends the loop at
                    // once.
                    existUnit.UseArea = ConvertAreaSizeToInt(welfareInstitution.Survey.Area);
                    existUnit.UpdateTime = DateTime.Now;
                    existUnit.Longitude = ParseGeoPoints(welfareInstitution.Longitude);
                    existUnit.Latitude = ParseGeoPoints(welfareInstitution.Latitude);
                    _context.Units.Update(existUnit);
                }
                // Only the save is guarded. The lookup and the level and area conversions above
                // still throw straight out of the loop.
                try
                {
                    await _context.SaveChangesAsync();
                }
                catch (Exception e)
                {
                    // Drop the failed row, so that the next save does not attempt it again.
                    _context.ChangeTracker.Clear();
                    // Clear detaches every tracked entity, not only the failed one; rows already
                    // committed stay in the database and are found again by later lookups. Only
                    // e.Message is kept; inner exceptions and stack traces are dropped.
                    errorMessages.Add(e.Message);
                }
            }
            // With three rows where only the second fails to save, the first and third are
            // committed and the exception carries one message. Execute then stops before
            // SaveStateOrgans and the categories after it.
            if (errorMessages.Any())
            {
                // Messages are joined with ';' into one plain Exception.
                throw new Exception(string.Join(';', errorMessages));
            }
        }

        /// <summary>
        /// Like SaveHotels, fills PeopleNum from Survey.EmployeeCount as well as UseArea. It runs
        /// right after SaveHotels, so a unit on both sheets ends in this category, with this
        /// sheet's count.
        /// </summary>
        private async Task SaveOthers(List<Other> others, int uniacid, int groupId)
        {
            // Category for this sheet, resolved once.
            var existCategory = await GetOrAddCategory(typeof(Other), groupId, uniacid);
            var unitQuery = _context.Units.AsQueryable();
            foreach (var other in others)
            {
                // Per-row lookup, ignoring category.
                var existUnit = await unitQuery.Where(u => u.Name == other.Name && u.LocationName == other.Area && u.Uniacid == uniacid && u.GroupId == groupId).FirstOrDefaultAsync();
                if (existUnit == null)
                {
                    var unit = new Unit()
                    {
                        Uniacid = uniacid,
                        GroupId = groupId,
                        CategoryId = existCategory.Id,
                        LocationName = other.Area,
                        Name = other.Name,
                        SuperviseLevel = ConvertRegulatoryLevelToInt(other.RegulatoryLevel),
                        PrincipalName = other.PersonInChargeOfSafetyInfo?.Name,
                        PrincipalPhoneNum = other.PersonInChargeOfSafetyInfo?.Phone,
                        UseArea = ConvertAreaSizeToInt(other.Survey.Area),
                        PeopleNum = ConvertPeopleCount(other.Survey.EmployeeCount),
                        Longitude = ParseGeoPoints(other.Longitude),
                        Latitude = ParseGeoPoints(other.Latitude),
                        UpdateTime = DateTime.Now
                    };
                    // Inserted by the save below.
                    _ = await _context.Units.AddAsync(unit);
                }
                else
                {
                    existUnit.CategoryId = existCategory.Id;
                    existUnit.LocationName = other.Area;
                    existUnit.Name = other.Name;
                    existUnit.SuperviseLevel = ConvertRegulatoryLevelToInt(other.RegulatoryLevel);
                    existUnit.PrincipalName = other.PersonInChargeOfSafetyInfo?.Name;
                    existUnit.PrincipalPhoneNum = other.PersonInChargeOfSafetyInfo?.Phone;
                    existUnit.UseArea = ConvertAreaSizeToInt(other.Survey.Area);
                    // A blank or non-numeric employee count throws from ConvertPeopleCount and
                    // stops the job.
                    existUnit.PeopleNum = ConvertPeopleCount(other.Survey.EmployeeCount);
                    existUnit.Longitude = ParseGeoPoints(other.Longitude);
                    existUnit.Latitude = ParseGeoPoints(other.Latitude);
                    existUnit.UpdateTime = DateTime.Now;
                    _context.Units.Update(existUnit);
                }
                // Per-row commit.
                await _context.SaveChangesAsync();
            }
        }

        /// <summary>
        /// Adds PeopleNum from Survey.EmployeeCount to the usual fields. ConvertPeopleCount expects
        /// digits, optionally followed by '人': "85人" gives 85.
        /// </summary>
        private async Task SaveHotels(List<Hotel> hotels, int uniacid, int groupId)
        {
            // Resolved once before the loop.
            var existCategory = await GetOrAddCategory(typeof(Hotel), groupId, uniacid);

            var unitQuery = _context.Units.AsQueryable();
            foreach (var hotel in hotels)
            {
                // A match here may be a unit from an earlier sheet; it is moved into the hotel
                // category.
                var existUnit = await unitQuery.Where(u => u.Name == hotel.Name && u.LocationName == hotel.Area && u.Uniacid == uniacid && u.GroupId == groupId).FirstOrDefaultAsync();
                if (existUnit == null)
                {
                    var unit = new Unit()
                    {
                        Uniacid = uniacid,
                        GroupId = groupId,
                        CategoryId = existCategory.Id,
                        LocationName = hotel.Area,
                        Name = hotel.Name,
                        SuperviseLevel = ConvertRegulatoryLevelToInt(hotel.RegulatoryLevel),
                        PrincipalName = hotel.PersonInChargeOfSafetyInfo?.Name,
                        PrincipalPhoneNum = hotel.PersonInChargeOfSafetyInfo?.Phone,
                        UseArea = ConvertAreaSizeToInt(hotel.Survey.Area),
                        PeopleNum = ConvertPeopleCount(hotel.Survey.EmployeeCount),
                        Longitude = ParseGeoPoints(hotel.Longitude),
                        Latitude = ParseGeoPoints(hotel.Latitude),
                        UpdateTime = DateTime.Now
                    };
                    // Inserted by the save below.
                    _ = await _context.Units.AddAsync(unit);
                }
                else
                {
                    existUnit.CategoryId = existCategory.Id;
                    existUnit.LocationName = hotel.Area;
                    existUnit.Name = hotel.Name;
                    existUnit.SuperviseLevel = ConvertRegulatoryLevelToInt(hotel.RegulatoryLevel);
                    existUnit.PrincipalName = hotel.PersonInChargeOfSafetyInfo?.Name;
                    existUnit.PrincipalPhoneNum = hotel.PersonInChargeOfSafetyInfo?.Phone;
                    existUnit.UseArea = ConvertAreaSizeToInt(hotel.Survey.Area);
                    // PeopleNum is written on update too, replacing any earlier value.
                    existUnit.PeopleNum = ConvertPeopleCount(hotel.Survey.EmployeeCount);
                    existUnit.Longitude = ParseGeoPoints(hotel.Longitude);
                    existUnit.Latitude = ParseGeoPoints(hotel.Latitude);
                    existUnit.UpdateTime = DateTime.Now;
                    _context.Units.Update(existUnit);
                }
                // Per-row commit.
                await _context.SaveChangesAsync();
            }
        }

        /// <summary>
        /// Same upsert and fields as SaveTallBuildings, one step later in Execute.
        /// </summary>
        private async Task SaveUnderGrounds(List<UnderGround> underGrounds, int uniacid, int groupId)
        {
            // Looked up or created for this uniacid and group.
            var existCategory = await GetOrAddCategory(typeof(UnderGround), groupId, uniacid);
            var unitQuery = _context.Units.AsQueryable();

            foreach (var underGround in underGrounds)
            {
                // Per-row database lookup.
                var existUnit = await unitQuery.Where(u => u.Name == underGround.Name && u.LocationName == underGround.Area && u.Uniacid == uniacid && u.GroupId == groupId).FirstOrDefaultAsync();

                if (existUnit == null)
                {
                    var unit = new Unit()
                    {
                        Uniacid = uniacid,
                        GroupId = groupId,
                        CategoryId = existCategory.Id,
                        LocationName = underGround.Area,
                        Name = underGround.Name,
                        SuperviseLevel = ConvertRegulatoryLevelToInt(underGround.RegulatoryLevel),
                        PrincipalName = underGround.PersonInChargeOfSafetyInfo?.Name,
                        PrincipalPhoneNum = underGround.PersonInChargeOfSafetyInfo?.Phone,
                        UseArea = ConvertAreaSizeToInt(underGround.Survey.Area),
                        Longitude=ParseGeoPoints(underGround.Longitude),
                        Latitude=ParseGeoPoints(underGround.Latitude),
                        UpdateTime = DateTime.Now
                    };
                    // Inserted by the save below.
                    _ = await _context.Units.AddAsync(unit);
                }
                else
                {
                    existUnit.CategoryId = existCategory.Id;
                    existUnit.LocationName = underGround.Area;
                    existUnit.Name = underGround.Name;
                    existUnit.SuperviseLevel = ConvertRegulatoryLevelToInt(underGround.RegulatoryLevel);
                    existUnit.PrincipalName = underGround.PersonInChargeOfSafetyInfo?.Name;
                    existUnit.PrincipalPhoneNum = underGround.PersonInChargeOfSafetyInfo?.Phone;
                    // A blank area cell gives 0.
                    existUnit.UseArea = ConvertAreaSizeToInt(underGround.Survey.Area);
                    existUnit.Longitude = ParseGeoPoints(underGround.Longitude);
                    existUnit.Latitude = ParseGeoPoints(underGround.Latitude);
                    existUnit.UpdateTime = DateTime.Now;
                    _context.Units.Update(existUnit);
                }
                // Per-row commit.
                await _context.SaveChangesAsync();
            }
        }

        /// <summary>
        /// Upserts tall-building rows with UseArea from Survey.Area. It runs second in Execute, so
        /// a unit also listed on a later sheet is moved to that sheet's category.
        /// </summary>
        private async Task SaveTallBuildings(List<TallBuilding> tallBuildings, int uniacid, int groupId)
        {
            // A new category is saved immediately so that its Id is available to the units below.
            var existCategory = await GetOrAddCategory(typeof(TallBuilding), groupId, uniacid);
            var unitQuery = _context.Units.AsQueryable();

            foreach (var tallBuilding in tallBuildings)
            {
                // One query per row; name and area must match exactly.
                var existUnit = await unitQuery.Where(u => u.Name == tallBuilding.Name && u.LocationName == tallBuilding.Area && u.Uniacid == uniacid && u.GroupId == groupId).FirstOrDefaultAsync();

                if (existUnit == null)
                {
                    var unit = new Unit()
                    {
                        Uniacid = uniacid,
                        GroupId = groupId,
                        CategoryId = existCategory.Id,
                        LocationName = tallBuilding.Area,
                        Name = tallBuilding.Name,
                        SuperviseLevel = ConvertRegulatoryLevelToInt(tallBuilding.RegulatoryLevel),
                        PrincipalName = tallBuilding.PersonInChargeOfSafetyInfo?.Name,
                        PrincipalPhoneNum = tallBuilding.PersonInChargeOfSafetyInfo?.Phone,
                        UseArea = ConvertAreaSizeToInt(tallBuilding.Survey.Area),
                        Longitude=ParseGeoPoints(tallBuilding.Longitude),
                        Latitude=ParseGeoPoints(tallBuilding.Latitude),
                        UpdateTime = DateTime.Now
                    };
                    // Inserted by the save below.
                    _ = await _context.Units.AddAsync(unit);
                }
                else
                {
                    existUnit.CategoryId = existCategory.Id;
                    existUnit.LocationName = tallBuilding.Area;
                    existUnit.Name = tallBuilding.Name;
                    existUnit.SuperviseLevel = ConvertRegulatoryLevelToInt(tallBuilding.RegulatoryLevel);
                    existUnit.PrincipalName = tallBuilding.PersonInChargeOfSafetyInfo?.Name;
                    existUnit.PrincipalPhoneNum = tallBuilding.PersonInChargeOfSafetyInfo?.Phone;
                    // Overwrites UseArea on every import.
                    existUnit.UseArea = ConvertAreaSizeToInt(tallBuilding.Survey.Area);
                    existUnit.Longitude = ParseGeoPoints(tallBuilding.Longitude);
                    existUnit.Latitude = ParseGeoPoints(tallBuilding.Latitude);
                    existUnit.UpdateTime = DateTime.Now;
                    _context.Units.Update(existUnit);
                }
                // Per-row commit.
                await _context.SaveChangesAsync();
            }
        }

        /// <summary>
        /// The only sheet that fills both area columns: CoverArea from Survey.AreaCovered and
        /// UseArea from Survey.BuildUpArea. It runs first in Execute, so its categories get the
        /// lowest new Sort value, and a unit also listed on a later sheet is moved to that sheet's
        /// category.
        /// </summary>
        private async Task SaveIndustrialEnterprises(List<IndustrialEnterprise> industrialEnterprises, int uniacid, int groupId)
        {
            // Resolved once; its Id goes on every row.
            var existCategory = await GetOrAddCategory(typeof(IndustrialEnterprise), groupId, uniacid);
            var unitQuery = this._context.Units.AsQueryable();
            foreach (var industrialEnterprise in industrialEnterprises)
            {
                // Per-row lookup across categories.
                var existUnit = await unitQuery.Where(u => u.Name == industrialEnterprise.Name && u.LocationName == industrialEnterprise.Area && u.Uniacid == uniacid && u.GroupId == groupId).FirstOrDefaultAsync();
                if (existUnit == null)
                {
                    var unit = new Unit()
                    {
                        Uniacid = uniacid,
                        GroupId = groupId,
                        CategoryId = existCategory.Id,
                        LocationName = industrialEnterprise.Area,
                        Name = industrialEnterprise.Name,
                        SuperviseLevel = ConvertRegulatoryLevelToInt(industrialEnterprise.RegulatoryLevel),
                        PrincipalName = industrialEnterprise.PersonInChargeOfSafetyInfo?.Name,
                        PrincipalPhoneNum = industrialEnterprise.PersonInChargeOfSafetyInfo?.Phone,
                        CoverArea = ConvertAreaSizeToInt(industrialEnterprise.Survey.AreaCovered),
                        UseArea = ConvertAreaSizeToInt(industrialEnterprise.Survey.BuildUpArea),
                        Longitude=ParseGeoPoints(industrialEnterprise.Longitude),
                        Latitude=ParseGeoPoints(industrialEnterprise.Latitude),
                        UpdateTime = DateTime.Now
                    };
                    // Inserted by the save below.
                    _ = await _context.Units.AddAsync(unit);
                }
                else
                {
                    existUnit.CategoryId = existCategory.Id;
                    existUnit.LocationName = industrialEnterprise.Area;
                    existUnit.Name = industrialEnterprise.Name;
                    existUnit.SuperviseLevel = ConvertRegulatoryLevelToInt(industrialEnterprise.RegulatoryLevel);
                    existUnit.PrincipalName = industrialEnterprise.PersonInChargeOfSafetyInfo?.Name;
                    existUnit.PrincipalPhoneNum = industrialEnterprise.PersonInChargeOfSafetyInfo?.Phone;
                    // A blank area cell is stored as 0.
                    existUnit.CoverArea = ConvertAreaSizeToInt(industrialEnterprise.Survey.AreaCovered);
                    // UseArea comes from BuildUpArea here, where the other sheets use Survey.Area.
                    existUnit.UseArea = ConvertAreaSizeToInt(industrialEnterprise.Survey.BuildUpArea);
                    existUnit.Longitude = ParseGeoPoints(industrialEnterprise.Longitude);
                    existUnit.Latitude = ParseGeoPoints(industrialEnterprise.Latitude);
                    existUnit.UpdateTime = DateTime.Now;
                    _context.Units.Update(existUnit);
                }
                // Per-row commit.
                await _context.SaveChangesAsync();
            }
        }

        /// <summary>
        /// Removes every '人', trims, and parses the rest as a short: "1200 人" gives 1200. Null
        /// input throws from Replace; empty, non-numeric or out-of-range text makes short.Parse
        /// throw. None of these is caught here, so any of them ends the import.
        /// </summary>
        private short ConvertPeopleCount(string peopleCount)
        {
            peopleCount = peopleCount.Replace("人", "").Trim();
            return short.Parse(peopleCount);
        }

        /// <summary>
        /// Removes every '级', trims, and lets the converter turn what is left into a number, which
        /// is cast to short: for " 一级 " the converter receives "一". A null level throws from
        /// Replace before the try, so that error is not wrapped.
        /// </summary>
        private short ConvertRegulatoryLevelToInt(string regulatoryLevel)
        {
            var cn = regulatoryLevel.Replace("级", "").Trim();
            try
            {
                return (short)_converter.ParseCnToInt(cn);
            }
            catch
            {
                // The converter's exception is discarded; only the original level text reaches the
                // message.
                throw new Exception("错误级值:" + regulatoryLevel);
            }
        }

        /// <summary>
        /// Finds the category by trimmed sheet name, group id and uniacid, or creates it. The
        /// parameter order is (type, groupId, uniacid), the reverse of the Save methods' (uniacid,
        /// groupId); every caller passes groupId second.
        /// </summary>
        private async Task<UnitCategory> GetOrAddCategory(Type type, int groupId, int uniacid)
        {
            var unitCategoryQuery = _context.UnitCategories.AsQueryable();
            // Trimmed before the lookup, so sheet names that differ only by outer spaces map to
            // the same category.
            var sheetName = _excelParser.GetSheetName(type).Trim();
            var existCategory = await unitCategoryQuery.Where(c => c.Name == sheetName && c.GroupId == groupId && c.Uniacid == uniacid).FirstOrDefaultAsync();

            if (existCategory == null)
            {
                // Sort is the maximum over every category in the table, not only this group and
                // uniacid, plus one. An empty table yields null, which ?? turns into 0, so the
                // first category gets Sort 1. If the highest Sort is 12, the first new category of
                // this import gets 13 and the next 14.
                var maxSort = await unitCategoryQuery.MaxAsync(c => c.Sort) ?? 0;
                var unitCategory = new UnitCategory()
                {
                    Sort = maxSort + 1,
                    Name = sheetName,
                    GroupId = groupId,
                    Uniacid = uniacid,
                    UpdateTime = DateTime.Now,
                };
                var entity = await _context.UnitCategories.AddAsync(unitCategory);
                // Saved at once, so the category exists and its Id is set before any unit refers
                // to it, and the next call's MaxAsync sees this Sort.
                await _context.SaveChangesAsync();
                // The tracked entity now holds the Id assigned on save.
                existCategory = entity.Entity;
            }
            // An existing category is returned unchanged; its Sort and UpdateTime are not touched.
            return existCategory;
        }

        /// <summary>
        /// Converts a coordinate cell to a float. The TryParse result is ignored, so null, empty or
        /// unparsable text gives 0. Parsing uses the current culture's number format: "113.25"
        /// gives 113.25 where '.' is the decimal separator.
        /// </summary>
        private float ParseGeoPoints(string geo)
        {
            float.TryParse(geo,out float result);
            return result; 
        }

        /// <summary>
        /// Converts a free-text area such as "120.5平方米" into whole square metres. The leading
        /// number is taken by the regex (here 120.5), the unit is picked from the text, and the
        /// converted value is truncated by the int cast, so 120.5 m² is stored as 120. A blank
        /// cell gives 0.
        /// </summary>
        private int ConvertAreaSizeToInt(string area)
        {
            // Null becomes empty so that the regex and Contains calls below work; trimming lets
            // the anchored regex start at the first non-space character.
            area = (area ?? string.Empty).Trim();
            //捕获数字
            var regex = "^\\d+\\.?\\d*";
            // Anchored at the start, so only a number at the very beginning counts. "约200" has no
            // leading digit, so the value stays 0, and since no unit text is found the leftover
            // text makes the method throw.
            var match = Regex.Match(area, regex);
            // Stays 0 when the text does not start with a digit; a known unit with no number, such
            // as "㎡" alone, passes 0 to the converter instead of throwing.
            var areaValue = 0.0;
            //判断是否成功
            if (match.Success)
            {
                areaValue = double.Parse(match.Value);
            }
            //捕获单位
            Converter.AreaUnits areaUnit;
            // The unit branches are tested in this order and the first match wins. "m" also stands
            // inside "km" and "mu", so the square-metre branch comes after the other units.
            if (area.Contains(Converter.AreaUnits.km.ToString()) || area.Contains("k㎡") || area.Contains("平方公里"))
            {
                // Contains is case-sensitive and ordinal, so "5KM" matches no branch, and because
                // text remains after the number it throws.
                areaUnit = Converter.AreaUnits.km;
            }
            else if (area.Contains(Converter.AreaUnits.ha.ToString()))
            {
                areaUnit = Converter.AreaUnits.ha;
            }
            else if (area.Contains(Converter.AreaUnits.hu.ToString()))
            {
                areaUnit = Converter.AreaUnits.hu;
            }
            else if (area.Contains(Converter.AreaUnits.mu.ToString()))
            {
                // These branches test only the enum member's name as ASCII text, such as "mu";
                // unlike km and m, no other spelling of these units is checked.
                areaUnit = Converter.AreaUnits.mu;
            }
            else if (area.Contains(Converter.AreaUnits.fen.ToString()))
            {
                areaUnit = Converter.AreaUnits.fen;
            }
            else if (area.Contains(Converter.AreaUnits.m.ToString()) || area.Contains("㎡") || area.Contains("平方米"))
            {
                // Reached for text containing "m", "㎡" or "平方米" and none of the units above:
                // "300㎡" gives 300.
                areaUnit = Converter.AreaUnits.m;
            }
            else if (string.IsNullOrEmpty((match.Success ? area.Replace(match.Value, "") : area).Trim()))
            {
                //默认为平方米
                areaUnit = Converter.AreaUnits.m;
            }
            else
            {
                // Reached when no unit is recognised and text other than the number remains. The
                // leftover is found by removing every occurrence of the matched number, so "12 12"
                // leaves nothing and is read as 12 square metres, while "120 x" throws with the
                // trimmed text in the message.
                throw new Exception("非法面积值" + area);
            }
            // Scales the value from the chosen unit to square metres; in the m branch the source
            // and target units are the same.
            var result = _converter.ConvertArea(areaValue, areaUnit, Converter.AreaUnits.m);
            return (int)result;
        }



    }
}
