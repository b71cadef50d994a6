/*
 * Writes a Word table of station members and equipment to a temporary file, imports it with
 * ImportUMEsJob under a fresh uniacid, and checks the stored firemen and equipment counts. It then
 * overwrites the same file with a different leader post and hose count and runs the job again with
 * the same file id. The test expects the existing rows to be updated in place: the member posts
 * and equipment counts change, and the order by id stays the same.
 */
using BackGround.Hangfire.Jobs.UMEs;
using Domain.Shared;
using NPOI.XWPF.UserModel;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using Xunit;

namespace BackGround.Tests
{
    [Collection("host")]
    public class UMEImportTests
    {
        private readonly HostFixture _fixture;

        public UMEImportTests(HostFixture fixture)
        {
            _fixture = fixture;
        }

        /// <summary>
        /// Saves the members and equipment table: the members' section, then pairs of rows of
        /// equipment names and counts, and after the 其他消防装备、器材 row pairs from the third column.
        /// </summary>
        private static void SaveDocument(string path, string leaderJob, string hoseCount)
        {
            // Counts may carry a unit suffix: "12台" and "3套" are expected to be stored as 12 and
            // 3, and the hose count is passed in bare, such as "5".
            var rows = new[]
            {
                new[] { "队员情况", "姓名", "性别", "出生年月", "站内职务", "兼任职务", "联系电话" },
                new[] { "", "张三", "男", "1990-01", leaderJob, "驾驶员", "13800000000" },
                new[] { "", "李四", "女", "1995-06", "队员", "", "13900000000" },
                new[] { "消防装备器材配备", "水枪", "水带", "", "", "", "" },
                new[] { "", "12台", hoseCount, "", "", "", "" },
                new[] { "", "其他消防装备、器材", "", "", "", "", "" },
                new[] { "", "", "破拆工具", "空气呼吸器", "", "", "" },
                new[] { "", "", "3套", "2", "", "", "" },
            };
            var document = new XWPFDocument();
            // Every row array holds exactly seven cells, which matches the seven columns created
            // here, so GetCell(j) always finds a cell.
            var table = document.CreateTable(rows.Length, 7);
            for (var i = 0; i < rows.Length; i++)
            {
                for (var j = 0; j < 7; j++)
                {
                    table.GetRow(i).GetCell(j).SetText(rows[i][j]);
                }
            }
            using (var stream = File.Create(path))
            {
                document.Write(stream);
            }
        }

        [Fact]
        public async Task MembersAndEquipmentAreStoredAndThenUpdated()
        {
            var path = HostFixture.TempFile(".docx");
            // The first import uses "队长" for the first member's post and 5 hoses. The second
            // import switches these to "副队长" and 8.
            SaveDocument(path, "队长", "5");
            var uniacid = _fixture.NewUniacid();
            var fileId = _fixture.AddFile(path, uniacid);

            await _fixture.Run<ImportUMEsJob>(job => job.Execute(fileId));

            var members = _fixture.Read(c => c.FireMen.Where(f => f.Uniacid == uniacid).OrderBy(f => f.Id).ToList());
            // Expects the gender text to map to GenderType (男 to Male, 女 to Female), and the post
            // to come from the 站内职务 column rather than 兼任职务.
            Assert.Equal(new[] { ("张三", GenderType.Male, "1990-01", "队长", "13800000000"), ("李四", GenderType.Female, "1995-06", "队员", "13900000000") },
                members.Select(f => (f.Name, f.Gender, f.BirthDay, f.Job, f.PhoneNumber)));
            Assert.All(members, f => Assert.Equal(uniacid, f.UnitId));
            var equipment = _fixture.Read(c => c.UnitEquipments.Where(e => e.Uniacid == uniacid).OrderBy(e => e.Id).ToList());
            // The third-column pairs after the 其他消防装备、器材 row follow the first pair, so four items
            // are expected in this order.
            Assert.Equal(new[] { ("水枪", 12), ("水带", 5), ("破拆工具", 3), ("空气呼吸器", 2) }, equipment.Select(e => (e.Name, e.Count)));

            SaveDocument(path, "副队长", "8");
            // Same path and file id, so the job reads the rewritten document for the records it
            // already stored.
            await _fixture.Run<ImportUMEsJob>(job => job.Execute(fileId));

            members = _fixture.Read(c => c.FireMen.Where(f => f.Uniacid == uniacid).OrderBy(f => f.Id).ToList());
            Assert.Equal(new[] { "副队长", "队员" }, members.Select(f => f.Job));
            equipment = _fixture.Read(c => c.UnitEquipments.Where(e => e.Uniacid == uniacid).OrderBy(e => e.Id).ToList());
            // Only the hose count changes, from 5 to 8; the other counts stay as they were.
            Assert.Equal(new[] { 12, 8, 3, 2 }, equipment.Select(e => e.Count));
        }
    }
}
