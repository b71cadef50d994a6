/*
 * Writes a single sheet of water sources, with a group row over member columns (坐标 spans 东经 and
 * 北纬), and imports it with IImportWaterJob into category 7. The first run checks how location
 * names, coordinates, dates and statuses are stored. Two later runs rewrite the sheet with only
 * the first source. They expect that source to be updated rather than duplicated, the other
 * sources to stay, and blank cells to keep the stored values. A second test expects a longitude
 * with no number to fail the job.
 */
using BackGround.Hangfire.Jobs.Waters;
using NPOI.XSSF.UserModel;
using System;
using System.Linq;
using System.Threading.Tasks;
using Xunit;

namespace BackGround.Tests
{
    [Collection("host")]
    public class WaterImportTests
    {
        private static readonly string[] _groups = { "区域", "街道", "位置", "坐标", "", "建设日期", "状态" };
        private static readonly string[] _members = { "", "", "", "东经", "北纬", "", "" };
        private readonly HostFixture _fixture;

        public WaterImportTests(HostFixture fixture)
        {
            _fixture = fixture;
        }

        private static void SaveSheet(string path, params string[][] rows)
        {
            var workbook = new XSSFWorkbook();
            // The two header rows are prepended to the data rows, so every sheet starts with the
            // same grouped header.
            HostFixture.AddSheet(workbook, "水源", new[] { _groups, _members }.Concat(rows).ToArray());
            HostFixture.Save(workbook, path);
        }

        [Fact]
        public async Task EachRowBecomesAWaterSourceOfTheCategory()
        {
            // Water rows are matched by name alone, so the area makes this run's names unique.
            var area = "区" + Guid.NewGuid().ToString("N");
            var path = HostFixture.TempFile(".xlsx");
            // The second and third rows leave the area blank. The expected names show the first
            // row's area carried down, joined with the street and position.
            SaveSheet(path,
                new[] { area, "中山路", "1号", "E118.5°", "N32.1°", "2020-01-01", "好用" },
                new[] { "", "中山路", "2号", "118.6", "32.2", "", "不好用" },
                new[] { "", "北京路", "3号", "", "", "2019", "坏" });
            var uniacid = _fixture.NewUniacid();
            var fileId = _fixture.AddFile(path, uniacid);

            // The second argument is the category id. The test expects every source to get
            // category 7 and group 1.
            await _fixture.Run<IImportWaterJob>(job => job.Execute(fileId, 7));

            var waters = _fixture.Read(c => c.Water.Where(w => w.Uniacid == uniacid).OrderBy(w => w.Id).ToList());
            Assert.Equal(new[] { area + "中山路1号", area + "中山路2号", area + "北京路3号" }, waters.Select(w => w.LocationName));
            Assert.All(waters, w => Assert.Equal((7, 1), (w.CategoryId, w.GroupId)));
            // "E118.5°" and "N32.1°" are expected to parse to 118.5 and 32.1, plain numbers are
            // taken as they are, and blank coordinates become 0.
            Assert.Equal(new[] { (118.5f, 32.1f), (118.6f, 32.2f), (0f, 0f) }, waters.Select(w => (w.Longitude, w.Latitude)));
            // A blank date is stored as null, and "2019" is kept as it was written rather than
            // expanded to a full date.
            Assert.Equal(new[] { "2020-01-01", null, "2019" }, waters.Select(w => w.InstallDate));
            // The expected status codes are 好用 → 1, 不好用 → 2, and 坏 → 0.
            Assert.Equal(new short[] { 1, 2, 0 }, waters.Select(w => w.Status));

            SaveSheet(path, new[] { area, "中山路", "1号", "118.7", "32.3", "2021-05-01", "不好用" });
            await _fixture.Run<IImportWaterJob>(job => job.Execute(fileId, 7));

            var updated = _fixture.Read(c => c.Water.Where(w => w.Uniacid == uniacid).OrderBy(w => w.Id).ToList());
            // The sheet now has one row, yet all three sources remain, so sources missing from a
            // later file are not deleted.
            Assert.Equal(3, updated.Count);
            Assert.Equal((118.7f, "2021-05-01", (short)2), (updated[0].Longitude, updated[0].InstallDate, updated[0].Status));

            // Blank coordinates, date and status keep the stored values.
            SaveSheet(path, new[] { area, "中山路", "1号", "", "", "", "" });
            await _fixture.Run<IImportWaterJob>(job => job.Execute(fileId, 7));

            var kept = _fixture.Read(c => c.Water.Where(w => w.Uniacid == uniacid).OrderBy(w => w.Id).First());
            Assert.Equal((118.7f, 32.3f, "2021-05-01", (short)2), (kept.Longitude, kept.Latitude, kept.InstallDate, kept.Status));
        }

        [Fact]
        public async Task ALongitudeWithoutANumberFailsTheJob()
        {
            var path = HostFixture.TempFile(".xlsx");
            SaveSheet(path, new[] { "区" + Guid.NewGuid().ToString("N"), "中山路", "1号", "东经", "北纬", "", "" });
            var fileId = _fixture.AddFile(path, _fixture.NewUniacid());

            var error = await Assert.ThrowsAsync<Exception>(() => _fixture.Run<IImportWaterJob>(job => job.Execute(fileId, 7)));
            // The longitude cell holds only the header word 东经, and the message quotes that text.
            Assert.Equal("经度值东经有误", error.Message);
        }
    }
}
