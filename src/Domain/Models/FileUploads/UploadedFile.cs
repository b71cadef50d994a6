using System;

namespace Domain.Models.FileUploads
{
    public class UploadedFile
    {
        /// <summary>
        /// Set by the uploading side.
        /// </summary>
        public Guid Id { get; set; }
        public string Path { get; set; }
    }
}
