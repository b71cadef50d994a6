/*
 * A UnitEquipments table row: a named item and its Count for the unit given by UnitId, within a
 * Uniacid.
 */
using System;

namespace Domain.Models.UnitEquipments
{
    public class UnitEquipment
    {
        public int Id { get; set; }
        public int Uniacid { get; set; }
        public int UnitId { get; set; }
        public string Name { get; set; }
        public int Count { get; set; }
        public DateTime UpdateTime { get; set; }
    }
}
