/*
 * A UnitCategories table row, scoped by Uniacid and GroupId; Sort is nullable, so a category may
 * have no position.
 */
using System;

namespace Domain.Models.Units
{
    public class UnitCategory
    {
        public int Id { get; set; }
        public int Uniacid { get; set; }
        public int GroupId { get; set; }
        public string Name { get; set; }
        public int? Sort { get; set; }
        public DateTime UpdateTime { get; set; }
    }
}
