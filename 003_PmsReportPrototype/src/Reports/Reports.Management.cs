/*
 * Defines seven management report variants that add no behaviour of their own and differ only in
 * the strings they hand to ManagementOverallReportBase: a public report name, a title, a dimension
 * label and an ordered list of candidate strings. In every variant the title is the report name
 * followed by " Analytics".
 */
using ClosedXML.Excel;
using PmsReportPrototype.Library;

namespace PmsReportPrototype.Reports;

public sealed class ManagementOverallAsmReport:ManagementOverallReportBase{
 public override string ReportName=>"Management Overall Performance ASM";
 protected override string ReportTitle=>"Management Overall Performance ASM Analytics";
 protected override string DimensionLabel=>"ASM";
 /// <summary>
 /// As an expression-bodied property with a collection expression, this builds a new array on each
 /// read, so changing a returned array does not affect later reads; the specific ASM forms come
 /// before the generic "Name" and "Particulars".
 /// </summary>
 protected override string[] DimensionCandidates=>["ASM","ASM Name","ASMName","Name","Particulars"];
}

public sealed class ManagementOverallRsmReport:ManagementOverallReportBase{
 public override string ReportName=>"Management Overall Performance RSM";
 protected override string ReportTitle=>"Management Overall Performance RSM Analytics";
 protected override string DimensionLabel=>"RSM";
 protected override string[] DimensionCandidates=>["RSM","RSM Name","RSMName","Name","Particulars"];
}

public sealed class ManagementOverallPartyAllReport:ManagementOverallReportBase{
 public override string ReportName=>"Management Overall Performance Party ALL";
 protected override string ReportTitle=>"Management Overall Performance Party ALL Analytics";
 protected override string DimensionLabel=>"Party";
 /// <summary>
 /// Unlike the ASM and RSM lists, this one ends at "Name" and has no "Particulars" entry.
 /// </summary>
 protected override string[] DimensionCandidates=>["Party","Party Name","PartyName","Name"];
}

public sealed class MsrOverallPerformanceReport:ManagementOverallReportBase {
 public override string ReportName=>"MSR Overall Performance";
 protected override string ReportTitle=>"MSR Overall Performance Analytics";
 protected override string DimensionLabel=>"MSR";
 protected override string[] DimensionCandidates=>[
  "MSR","MSR Name","MSRName","Salesman","Salesman Name","SalesmanName","DSM","DSM Name","DSMName","Name","Particulars"
 ];
}

public sealed class ManagementCompByEntityAsmReport:ManagementOverallReportBase{
 public override string ReportName=>"Management Comp. By Entity ASM";
 protected override string ReportTitle=>"Management Comp. By Entity ASM Analytics";
 protected override string DimensionLabel=>"ASM";
 /// <summary>
 /// After the ASM forms this list also holds Entity, Party and Product strings, while
 /// DimensionLabel stays "ASM".
 /// </summary>
 protected override string[] DimensionCandidates=>[
  "ASM","ASM Name","ASMName","Entity","Entity Name","Party","Party Name","Product","Product Name","Name","Particulars"
 ];
}

public sealed class ManagementMsrMonthlyRatioReport:ManagementOverallReportBase{
 public override string ReportName=>"Management MSR Monthly Ratio Analysis";
 protected override string ReportTitle=>"Management MSR Monthly Ratio Analysis Analytics";
 protected override string DimensionLabel=>"MSR";
 /// <summary>
 /// Matches the MSR Overall Performance list except that "Month" sits before "Name".
 /// </summary>
 protected override string[] DimensionCandidates=>[
  "MSR","MSR Name","MSRName","Salesman","Salesman Name","SalesmanName","DSM","DSM Name","DSMName","Month","Name","Particulars"
 ];
}

public sealed class ManagementMsrTargetSaleSampleReport:ManagementOverallReportBase{
 public override string ReportName=>"Management MSR Target Sale Sample";
 protected override string ReportTitle=>"Management MSR Target Sale Sample Analytics";
 protected override string DimensionLabel=>"MSR";
 /// <summary>
 /// Identical to the list in MsrOverallPerformanceReport.
 /// </summary>
 protected override string[] DimensionCandidates=>[
  "MSR","MSR Name","MSRName","Salesman","Salesman Name","SalesmanName","DSM","DSM Name","DSMName","Name","Particulars"
 ];
}
