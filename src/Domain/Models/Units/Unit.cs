/*
 * A Units table row, scoped by Uniacid and GroupId and placed in a category by CategoryId. The
 * areas, PeopleNum, SuperviseLevel and coordinates are numeric here, while the import rows hold
 * strings, so those values must be parsed before they are stored.
 */
using System;

namespace Domain.Models.Units
{
    public class Unit
    {
        public int Id { get; set; }
        public int Uniacid { get; set; }
        public int GroupId { get; set; }
        public int CategoryId { get; set; }
        public string LocationName { get; set; }
        public string Name { get; set; }
        public short SuperviseLevel { get; set; }
        public string PrincipalName { get; set; }
        public string PrincipalPhoneNum { get; set; }
        public int UseArea { get; set; }
        public int CoverArea { get; set; }
        public short PeopleNum { get; set; }
        public float Longitude { get; set; }
        public float Latitude { get; set; }
        public DateTime UpdateTime { get; set; }
    }
}
