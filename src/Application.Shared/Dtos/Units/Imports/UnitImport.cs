using Infrastructure.Excel;

namespace Application.Shared.Dtos.Units.Imports
{
    /// <summary>
    /// The columns that every category sheet has.
    /// </summary>
    public abstract class UnitImport
    {
        [Header("单位名称")]
        public string Name { get; set; }

        /// <summary>
        /// The district, stored as the unit's LocationName.
        /// </summary>
        [Header("所属区域")]
        public string Area { get; set; }

        [Header("监管级别")]
        public string RegulatoryLevel { get; set; }

        [Header("消防安全责任人")]
        public PersonInChargeOfSafetyInfo PersonInChargeOfSafetyInfo { get; set; }

        [Header("经度")]
        public string Longitude { get; set; }

        [Header("纬度")]
        public string Latitude { get; set; }
    }

    /// <summary>
    /// A category sheet with a 基本情况 group of the survey's columns. A row whose survey cells
    /// are all blank keeps an empty survey.
    /// </summary>
    public abstract class SurveyedUnitImport<TSurvey> : UnitImport where TSurvey : new()
    {
        [Header("基本情况")]
        public TSurvey Survey { get; set; } = new TSurvey();
    }

    public class PersonInChargeOfSafetyInfo
    {
        [Header("姓名")]
        public string Name { get; set; }

        [Header("联系电话")]
        public string Phone { get; set; }
    }

    public class AreaSurvey
    {
        [Header("建筑面积")]
        public string Area { get; set; }
    }

    public class IndustrialEnterpriseSurvey
    {
        [Header("占地面积")]
        public string AreaCovered { get; set; }

        [Header("建筑面积")]
        public string BuildUpArea { get; set; }
    }

    public class SchoolSurvey : AreaSurvey
    {
        [Header("学生人数")]
        public string StudentCount { get; set; }
    }

    public class EmployeeSurvey : AreaSurvey
    {
        [Header("员工人数")]
        public string EmployeeCount { get; set; }
    }
}
