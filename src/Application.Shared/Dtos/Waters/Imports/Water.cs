/*
 * Row type for the 水源 sheet. ExcelParser finds each column by its header and reads it as trimmed
 * text. Point is filled from the 东经 and 北纬 columns under the 坐标 group header, and stays null when
 * both are blank.
 */
using Infrastructure.Excel;

namespace Application.Shared.Dtos.Waters.Imports
{
    [Sheet("水源")]
    public class Water
    {
        [Header("区域")]
        public string Area { get; set; }

        [Header("街道")]
        public string Street { get; set; }

        [Header("位置")]
        public string Position { get; set; }

        [Header("坐标")]
        public Point Point { get; set; }

        [Header("建设日期")]
        public string ConstructionDate { get; set; }

        [Header("状态")]
        public string WaterStatus { get; set; }
    }

    public class Point
    {
        [Header("东经")]
        public string EastLongitude { get; set; }

        [Header("北纬")]
        public string NorthLatitude { get; set; }
    }
}
