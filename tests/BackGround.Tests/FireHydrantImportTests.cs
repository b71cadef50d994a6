/*
 * Runs the hydrant import job on the shared host against Word documents built in code, then reads
 * back the Water rows under a fresh uniacid. The tests check three cases: a cell that fails to
 * parse throws after the earlier tables are saved, a rerun on the same file updates a row instead
 * of adding one, and a row that fails to save leaves the later rows stored. The last two tests
 * check Converter's length and pressure tables directly.
 */
using BackGround.Hangfire.Jobs.FireHydrant;
using Infrastructure.Converts;
using NPOI.XWPF.UserModel;
using System;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using Xunit;

namespace BackGround.Tests
{
    /// <summary>
    /// Shares the one HostFixture, and with it the started Hangfire server, with every class in the
    /// host collection.
    /// </summary>
    [Collection("host")]
    public class FireHydrantImportTests
    {
        private readonly HostFixture _fixture;

        public FireHydrantImportTests(HostFixture fixture)
        {
            _fixture = fixture;
        }

        /// <summary>
        /// Saves a document with one table per hydrant: each row two label cells, each followed by
        /// its value.
        /// </summary>
        private static void SaveDocument(string path, params string[][] hydrants)
        {
            // Label i goes in row i / 2, column i % 2 × 2, with its value just to its right; for
            // 管网直径, i = 4, that is row 2, column 0, with the value in column 1.
            var labels = new[] { "消火栓编号", "形式(地上、地下)", "位置", "管网形式（环状、枝状）", "管网直径", "管网压力",
                "供水单位", "负责人", "电话", "安装日期", "变更日期", "注销日期" };
            var document = new XWPFDocument();
            foreach (var values in hydrants)
            {
                // A heading paragraph comes before each table; WordParser.Parse reads only the
                // tables.
                document.CreateParagraph().CreateRun().SetText("消火栓登记表");
                // Six rows of two label-value pairs hold exactly the twelve labels.
                var table = document.CreateTable(6, 4);
                for (var i = 0; i < labels.Length; i++)
                {
                    table.GetRow(i / 2).GetCell(i % 2 * 2).SetText(labels[i]);
                    table.GetRow(i / 2).GetCell(i % 2 * 2 + 1).SetText(values[i]);
                }
            }
            using (var stream = File.Create(path))
            {
                document.Write(stream);
            }
        }

        [Fact]
        public async Task EachTableBecomesAHydrantAndABadRowFailsTheJob()
        {
            var path = HostFixture.TempFile(".docx");
            SaveDocument(path,
                new[] { "XHS-1", "地上", "中山路1号", "环状", "100mm", "0.30MPa", "城北水厂", "张三", "13800000000", "2018-03-01", "2020-01-01", "" },
                new[] { "XHS-2", "地下", "中山路2号", "枝状", "1.50m", "300kPa", "城北水厂", "李四", "13900000000", "2018-04-01", "", "" },
                new[] { "XHS-3", "地上", "中山路3号", "环状", "abc", "0.30MPa", "城北水厂", "王五", "13700000000", "2018-05-01", "", "" });
            var uniacid = _fixture.NewUniacid();
            // Adds the UploadedFile and its FileUnit link, with GroupId 1, under this uniacid.
            var fileId = _fixture.AddFile(path, uniacid);

            // The third table's 管网直径 cell, abc, is not a length, so the job throws; the message is
            // checked below.
            var error = await Assert.ThrowsAsync<Exception>(() => _fixture.Run<IImportFireHydrantsJob>(job => job.Execute(fileId)));

            Assert.Equal("错误的长度值abc", error.Message);
            var waters = _fixture.Read(c => c.Water.Where(w => w.Uniacid == uniacid).OrderBy(w => w.Id).ToList());
            // Only the first two tables were saved before the failing one.
            Assert.Equal(2, waters.Count);
            var first = waters[0];
            Assert.Equal(("XHS-1", "中山路1号", 1, 1), (first.Code, first.LocationName, first.CategoryId, first.GroupId));
            // 地上 and 环状 give 0, 100mm becomes 0.1 metres, and 0.30MPa stays 0.3.
            Assert.Equal(((short)0, (short)0, 0.1f, 0.3f), (first.Type, first.GuanangType, first.GuanwangDiam, first.GuanwangPressure));
            Assert.Equal(("城北水厂", "张三", "13800000000"), (first.SupplyCompany, first.PrincipalName, first.PrincipalPhoneNum));
            Assert.Equal(("2018-03-01", "2020-01-01", ""), (first.InstallDate, first.ChangeDate, first.CancelDate));
            var second = waters[1];
            // 地下 and 枝状 give 1; 1.50m stays 1.5, and 300kPa becomes 300 × 0.001 = 0.3 MPa.
            Assert.Equal(((short)1, (short)1, 1.5f, 0.3f), (second.Type, second.GuanangType, second.GuanwangDiam, second.GuanwangPressure));

            // Overwrites the same path, so the existing file record now points at a single table
            // with a new 变更日期.
            SaveDocument(path,
                new[] { "XHS-1", "地上", "中山路1号", "环状", "100mm", "0.30MPa", "城北水厂", "张三", "13800000000", "2018-03-01", "2022-06-01", "" });
            await _fixture.Run<IImportFireHydrantsJob>(job => job.Execute(fileId));

            var updated = _fixture.Read(c => c.Water.Where(w => w.Uniacid == uniacid).OrderBy(w => w.Id).ToList());
            // Still two rows: the rerun changed XHS-1 in place instead of adding a row.
            Assert.Equal(2, updated.Count);
            Assert.Equal("2022-06-01", updated[0].ChangeDate);
        }

        [Fact]
        public async Task ARowThatFailsToSaveDoesNotStopTheRowsAfterIt()
        {
            var path = HostFixture.TempFile(".docx");
            // The first code is 22 characters long, too long for the narrowed column below.
            SaveDocument(path,
                new[] { "XHS-中山路-0001-地上式消火栓-新装", "地上", "中山路1号", "环状", "100mm", "0.30MPa", "城北水厂", "张三", "13800000000", "", "", "" },
                new[] { "XHS-2", "地下", "中山路2号", "枝状", "1.50m", "300kPa", "城北水厂", "李四", "13900000000", "", "", "" });
            var uniacid = _fixture.NewUniacid();
            var fileId = _fixture.AddFile(path, uniacid);

            // With Code limited to 20 characters, the first row fails to save; the job throws, yet
            // XHS-2 is stored.
            await _fixture.WithShortColumn("Water", "Code", () =>
                Assert.ThrowsAsync<Exception>(() => _fixture.Run<IImportFireHydrantsJob>(job => job.Execute(fileId))));

            var codes = _fixture.Read(c => c.Water.Where(w => w.Uniacid == uniacid).Select(w => w.Code).ToList());
            Assert.Equal(new[] { "XHS-2" }, codes);
        }

        [Theory]
        [InlineData(Converter.LengthUnits.M, 1)]
        [InlineData(Converter.LengthUnits.CM, 0.01)]
        [InlineData(Converter.LengthUnits.MM, 0.001)]
        [InlineData(Converter.LengthUnits.KM, 1000)]
        [InlineData(Converter.LengthUnits.NM, 1e-9)]
        public void LengthUnitsConvertToMetres(Converter.LengthUnits unit, double metres)
        {
            // Converting 1 of each unit to metres yields its table size, compared to 12 decimal
            // places.
            Assert.Equal(metres, new Converter().ConvertLength(1, unit, Converter.LengthUnits.M), 12);
        }

        [Theory]
        [InlineData(Converter.PresureUnits.MPA, 1)]
        [InlineData(Converter.PresureUnits.KPA, 0.001)]
        [InlineData(Converter.PresureUnits.Pascal, 1e-6)]
        [InlineData(Converter.PresureUnits.WaterZhu, 0.00980665)]
        public void PresureUnitsConvertToMegapascals(Converter.PresureUnits unit, double megapascals)
        {
            Assert.Equal(megapascals, new Converter().ConvertPresure(1, unit, Converter.PresureUnits.MPA), 12);
        }
    }
}
