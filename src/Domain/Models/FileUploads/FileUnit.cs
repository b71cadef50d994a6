using System;

namespace Domain.Models.FileUploads
{
    /// <summary>
    /// Links an uploaded file to the unit, uniacid and group that its import belongs to.
    /// </summary>
    public class FileUnit
    {
        public int Id { get; set; }
        public Guid FileId { get; set; }
        public int UnitId { get; set; }
        public int Uniacid { get; set; }
        public int GroupId { get; set; }
    }
}
