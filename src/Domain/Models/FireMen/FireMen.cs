/*
 * A FireMen table row, tied to a unit by UnitId and scoped by Uniacid; BirthDay is plain text,
 * while UpdateTime is a DateTime and Gender a GenderType.
 */
using Domain.Shared;
using System;

namespace Domain.Models.FireMen
{
    public class FireMen
    {
        public int Id { get; set; }
        public int Uniacid { get; set; }
        public int UnitId { get; set; }
        public string Name { get; set; }
        public GenderType Gender { get; set; }
        public string BirthDay { get; set; }
        public string Job { get; set; }
        public string PhoneNumber { get; set; }
        public DateTime UpdateTime { get; set; }
    }
}
