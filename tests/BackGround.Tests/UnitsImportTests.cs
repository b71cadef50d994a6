/*
 * Builds Excel workbooks in which each sheet is named after a unit category. Each sheet starts
 * with two header rows: a group row, and a row of member columns beneath the groups. The workbook
 * is imported with IImportUnitsJob, and the test checks the stored categories and units. It covers
 * two cases: a row that repeats a unit name updates that unit, and a level that is not a Chinese
 * numeral fails the job. It also covers a blank area, which is stored as 0, and a row that fails
 * to save, which does not stop the rows after it. Unit tests exercise Converter's area units and
 * Chinese-numeral parsing directly.
 */
using BackGround.Hangfire.Jobs.Units;
using Infrastructure.Converts;
using NPOI.XSSF.UserModel;
using System;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using Xunit;

namespace BackGround.Tests
{
    [Collection("host")]
    public class UnitsImportTests
    {
        /// <summary>
        /// The group row: an empty cell follows a group that spans two member columns, so 消防安全责任人
        /// covers 姓名 and 联系电话, and 基本情况 covers 建筑面积 and 员工人数.
        /// </summary>
        private static readonly string[] _groups = { "单位名称", "所属区域", "监管级别", "消防安全责任人", "", "基本情况", "", "经度", "纬度" };
        private static readonly string[] _members = { "", "", "", "姓名", "联系电话", "建筑面积", "员工人数", "", "" };
        private readonly HostFixture _fixture;

        public UnitsImportTests(HostFixture fixture)
        {
            _fixture = fixture;
        }

        [Fact]
        public async Task EachCategorySheetBecomesACategoryAndItsRowsUnits()
        {
            var workbook = new XSSFWorkbook();
            // Take(6) plus Skip(7) removes index 6, the 员工人数 column, leaving eight columns. The
            // empty row is skipped. The later row with the same name is expected to update the
            // first, giving level 2, the second principal, and 1300 from "1300㎡".
            HostFixture.AddSheet(workbook, "高层建筑", _groups.Take(6).Concat(_groups.Skip(7)).ToArray(),
                _members.Take(6).Concat(_members.Skip(7)).ToArray(),
                new[] { "金陵大厦", "鼓楼区", "一级", "张三", "13800000000", "1200平方米", "118.78", "32.04" },
                new string[0],
                new[] { "金陵大厦", "鼓楼区", "二级", "李四", "13900000000", "1300㎡", "118.79", "32.05" });
            // This row is expected to yield level 12 from "十二级", 1,200,000 m² from "1.2km" (1.2 ×
            // 1,000,000), and 35 people from "35人".
            HostFixture.AddSheet(workbook, "宾馆饭店", _groups, _members,
                new[] { "玄武饭店", "玄武区", "十二级", "王五", "13700000000", "1.2km", "35人", "118.8", "32.1" });
            var path = HostFixture.TempFile(".xlsx");
            HostFixture.Save(workbook, path);
            var bytes = File.ReadAllBytes(path);
            var uniacid = _fixture.NewUniacid();
            var fileId = _fixture.AddFile(path, uniacid);

            await _fixture.Run<IImportUnitsJob>(job => job.Execute(fileId));

            var categories = _fixture.Read(c => c.UnitCategories.Where(x => x.Uniacid == uniacid).ToList());
            var units = _fixture.Read(c => c.Units.Where(u => u.Uniacid == uniacid).OrderBy(u => u.Id).ToList());
            // The workbook has only two sheets, yet the test expects 17 categories for this
            // uniacid, so category creation is not limited to the sheet names.
            Assert.Equal(17, categories.Count);
            Assert.Equal(2, units.Count);
            var tower = units[0];
            Assert.Equal(("金陵大厦", "鼓楼区", "高层建筑"), (tower.Name, tower.LocationName, categories.Single(x => x.Id == tower.CategoryId).Name));
            Assert.Equal((2, "李四", "13900000000", 1300), (tower.SuperviseLevel, tower.PrincipalName, tower.PrincipalPhoneNum, tower.UseArea));
            Assert.Equal((118.79f, 32.05f), (tower.Longitude, tower.Latitude));
            var hotel = units[1];
            Assert.Equal("宾馆饭店", categories.Single(x => x.Id == hotel.CategoryId).Name);
            Assert.Equal((12, 1200000, 35), (hotel.SuperviseLevel, hotel.UseArea, hotel.PeopleNum));
            // The import must leave the source file byte-for-byte unchanged.
            Assert.Equal(bytes, File.ReadAllBytes(path));
        }

        [Fact]
        public async Task ALevelThatIsNoChineseNumeralFailsTheJob()
        {
            var workbook = new XSSFWorkbook();
            HostFixture.AddSheet(workbook, "宾馆饭店", _groups, _members,
                new[] { "玄武饭店", "玄武区", "甲级", "王五", "13700000000", "1200", "35人", "118.8", "32.1" });
            var path = HostFixture.TempFile(".xlsx");
            HostFixture.Save(workbook, path);
            var fileId = _fixture.AddFile(path, _fixture.NewUniacid());

            // "甲级" is not a Chinese numeral, so the whole job is expected to throw, with a message
            // that quotes the level text.
            var error = await Assert.ThrowsAsync<Exception>(() => _fixture.Run<IImportUnitsJob>(job => job.Execute(fileId)));
            Assert.Equal("错误级值:甲级", error.Message);
        }

        [Fact]
        public async Task ABlankAreaIsStoredAsZeroAndAFailedWelfareRowDoesNotStopTheRowsAfterIt()
        {
            var workbook = new XSSFWorkbook();
            var groups = _groups.Take(6).Concat(_groups.Skip(7)).ToArray();
            var members = _members.Take(6).Concat(_members.Skip(7)).ToArray();
            HostFixture.AddSheet(workbook, "高层建筑", groups, members,
                new[] { "紫峰大厦", "鼓楼区", "一级", "张三", "13800000000", "", "118.78", "32.04" });
            HostFixture.AddSheet(workbook, "社会福利机构", groups, members,
                new[] { "阳光养老院", "鼓楼区", "二级", "赵六", "025-83000000 转 8001 值班室", "800", "118.7", "32.0" },
                new[] { "夕阳红福利院", "鼓楼区", "三级", "钱七", "13600000000", "600", "118.71", "32.01" });
            var path = HostFixture.TempFile(".xlsx");
            HostFixture.Save(workbook, path);
            var uniacid = _fixture.NewUniacid();
            var fileId = _fixture.AddFile(path, uniacid);

            // The welfare row carries a long phone text, and the run is wrapped in WithShortColumn
            // for Units.PrincipalPhoneNum, so that row's save is expected to fail and the job to
            // throw. The following row must still be stored.
            await _fixture.WithShortColumn("Units", "PrincipalPhoneNum", () =>
                Assert.ThrowsAsync<Exception>(() => _fixture.Run<IImportUnitsJob>(job => job.Execute(fileId))));

            var units = _fixture.Read(c => c.Units.Where(u => u.Uniacid == uniacid).OrderBy(u => u.Id).ToList());
            Assert.Equal(new[] { ("紫峰大厦", 0), ("夕阳红福利院", 600) }, units.Select(u => (u.Name, u.UseArea)));
        }

        [Theory]
        [InlineData(Converter.AreaUnits.m, 1)]
        [InlineData(Converter.AreaUnits.km, 1000000)]
        [InlineData(Converter.AreaUnits.ha, 10000)]
        [InlineData(Converter.AreaUnits.hu, 100)]
        [InlineData(Converter.AreaUnits.mu, 10000.0 / 15)]
        [InlineData(Converter.AreaUnits.fen, 10000.0 / 150)]
        public void AreaUnitsConvertToSquareMetres(Converter.AreaUnits unit, double squareMetres)
        {
            // Checked to 9 decimal places in both directions. For example, 1 mu is 10000/15 ≈
            // 666.667 m², and converting that many square metres back gives 1 mu.
            Assert.Equal(squareMetres, new Converter().ConvertArea(1, unit, Converter.AreaUnits.m), 9);
            Assert.Equal(1, new Converter().ConvertArea(squareMetres, Converter.AreaUnits.m, unit), 9);
        }

        [Theory]
        [InlineData("一", 1)]
        [InlineData("十", 10)]
        [InlineData("十二", 12)]
        [InlineData("二十", 20)]
        [InlineData("一百零五", 105)]
        [InlineData("两千〇三十", 2030)]
        [InlineData("一万二千", 12000)]
        public void ChineseNumeralsParse(string text, int value)
        {
            // Covers both 两 and 一 as 2 and 1, and 〇 or 零 as zero placeholders: 两千〇三十 = 2×1000 +
            // 3×10 = 2030, and 一万二千 = 1×10000 + 2×1000. A leading 十 means 10.
            Assert.Equal(value, new Converter().ParseCnToInt(text));
        }

        [Theory]
        [InlineData("甲")]
        [InlineData("1")]
        [InlineData("")]
        public void OtherTextIsNoChineseNumeral(string text)
        {
            // ThrowsAny accepts any exception type, including the failure on an empty string.
            Assert.ThrowsAny<Exception>(() => new Converter().ParseCnToInt(text));
        }
    }
}
