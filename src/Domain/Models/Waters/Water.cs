/*
 * A Water table row; the hydrant import fills one from each Word table, as FireHydrantImportTests
 * checks. Dates stay as text, and an empty cell is stored as an empty string.
 */
using System;

namespace Domain.Models.Waters
{
    public class Water
    {
        public int Id { get; set; }
        public int Uniacid { get; set; }
        public int GroupId { get; set; }
        public int CategoryId { get; set; }
        public string LocationName { get; set; }
        public short Type { get; set; }
        public string Code { get; set; }
        public short Status { get; set; }
        public float Latitude { get; set; }
        public float Longitude { get; set; }
        public short GuanangType { get; set; }
        /// <summary>
        /// Held in metres, so a 100mm cell becomes 0.1; GuanwangPressure is held in MPa.
        /// </summary>
        public float GuanwangDiam { get; set; }
        public float GuanwangPressure { get; set; }
        public string SupplyCompany { get; set; }
        public string PrincipalName { get; set; }
        public string PrincipalPhoneNum { get; set; }
        public string InstallDate { get; set; }
        public string ChangeDate { get; set; }
        public string CancelDate { get; set; }
        public DateTime UpdateTime { get; set; }
    }
}
