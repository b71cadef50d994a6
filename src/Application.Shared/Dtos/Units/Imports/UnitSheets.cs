/*
 * Binds each category sheet of the units workbook to a row type that ExcelParser.ParseExcel reads.
 * The Sheet attribute gives the sheet name, and the base class gives the columns. Every type gets
 * the shared UnitImport columns. All but the two station types also get a 基本情况 survey group, whose
 * member columns depend on the survey type.
 */
using Infrastructure.Excel;

namespace Application.Shared.Dtos.Units.Imports
{
    // One type per category sheet of the units workbook.

    [Sheet("工业企业")]
    public class IndustrialEnterprise : SurveyedUnitImport<IndustrialEnterpriseSurvey> { }

    [Sheet("高层建筑")]
    public class TallBuilding : SurveyedUnitImport<AreaSurvey> { }

    [Sheet("地下建筑")]
    public class UnderGround : SurveyedUnitImport<AreaSurvey> { }

    [Sheet("宾馆饭店")]
    public class Hotel : SurveyedUnitImport<EmployeeSurvey> { }

    [Sheet("其他")]
    public class Other : SurveyedUnitImport<EmployeeSurvey> { }

    [Sheet("社会福利机构")]
    public class WelfareInstitution : SurveyedUnitImport<AreaSurvey> { }

    [Sheet("国家机关")]
    public class StateOrgan : SurveyedUnitImport<AreaSurvey> { }

    [Sheet("广播电视邮政通信")]
    public class BPC : SurveyedUnitImport<AreaSurvey> { }

    /// <summary>
    /// SchoolSurvey adds 学生人数 to the inherited 建筑面积 column.
    /// </summary>
    [Sheet("学校")]
    public class School : SurveyedUnitImport<SchoolSurvey> { }

    [Sheet("医疗机构")]
    public class MedicalInstitution : SurveyedUnitImport<AreaSurvey> { }

    [Sheet("公共娱乐场所")]
    public class PublicEntertainment : SurveyedUnitImport<AreaSurvey> { }

    [Sheet("商场市场")]
    public class Market : SurveyedUnitImport<AreaSurvey> { }

    [Sheet("易燃易爆化学物品生产单位")]
    public class InflammableAndExplosiveProductionUnit : SurveyedUnitImport<AreaSurvey> { }

    [Sheet("易燃易爆化学物品储存单位")]
    public class InflammableAndExplosiveStore : SurveyedUnitImport<AreaSurvey> { }

    /// <summary>
    /// Derives from UnitImport directly, so rows of this sheet have no survey group, only the
    /// shared columns.
    /// </summary>
    [Sheet("加油站")]
    public class GasStation : UnitImport { }

    [Sheet("液化气站")]
    public class LiquefiedGasStation : UnitImport { }

    [Sheet("仓库")]
    public class Storage : SurveyedUnitImport<AreaSurvey> { }
}
