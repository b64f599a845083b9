/*
 * Feeds one small export per report handler through the reader and the engine's content detection,
 * then checks one figure and that some section carries a charted series. Each theory row pairs a
 * handler type with its CSV, a metric label and the exact text that metric must equal. The
 * expected figures are sums or picks over the data rows, so a handler that counted a total row
 * twice or read the wrong column would miss them. No report key is given here, so each export's
 * headers alone must lead to its handler.
 */
using PmsReportPrototype.Reports;

namespace PmsReportPrototype.Engine.Tests;

/// <summary>
/// One export per report type, made here with the headers its handler reads, detected by content
/// and generated: the figure worked out from the rows, and sections with charts.
/// </summary>
public class HandlerTests
{
    /// <summary>
    /// Each row is handler type, CSV text, metric label and expected value. Worked figures: company
    /// movement 100+200+0+50+0+25 = 375; agewise outstanding is the party totals 400 + (-20) = 380;
    /// salesman due 800+400 = 1,200; sales summary 500+200 = 700; salesman-wise net value 950+500 =
    /// 1,450; SOPC company sales 900+300 = 1,200; trial balance debit 1000+500 = 1,500; daily sales
    /// 300+100 = 400. Amounts print in the Indian money format, so 1200 shows as "Rs 1,200".
    /// </summary>
    public static TheoryData<Type, string, string, string> Exports => new()
    {
        { typeof(InventoryJalvanoCompanyReport), """
            COMPANY NAME,CITY,01/04/24,02/04/24,03/04/24
            Cipla,Pune,100,200,0
            Sun,Mumbai,50,0,25
            GRAND TOTAL,,150,200,25
            """, "Total movement", "Rs 375" },
        { typeof(InventoryJalvanoPartyReport), """
            PARTY NAME,CITY,MOBILE,01/04/24,NET AMT,02/04/24,NET AMT
            Apollo,Pune,999,5,1000,2,500
            Medplus,Nashik,888,1,300,0,0
            GRAND TOTAL,,,6,1300,2,500
            """, "Top party", "Apollo" },
        { typeof(InventorySalesOutstandingAgewiseReport), """
            PARTY INFO,DATE,BILL NO,DUE DATE,30 DAYS,31-0 DAYS,1-60 DAYS,> 60 DAYS,TOTAL
            "NAME: Apollo Pharmacy, Pune",,,,,,,,
            HQtr: Pune,,,,,,,,
            ,01/04/24,B1,01/05/24,100,0,0,300,400
            ,TOTAL,,,100,50,0,250,400
            "NAME: Medplus, Nashik",,,,,,,,
            ,TOTAL,,,0,0,0,-20,-20
            """, "Net outstanding", "Rs 380" },
        { typeof(InventorySalesmanOutstandingReport), """
            BILL NO,BILL DATE,PARTY / SALESMAN / ROUTE,CITY,GROSS,CASH,CH/DD,DUE
            B1,01/04/24,Apollo / Ravi / R1,Pune,1000,200,0,800
            B2,05/04/24,Medplus / Sunil / R2,Nashik,500,0,100,400
            TOTAL,,,,1500,200,100,1200
            """, "Total due", "Rs 1,200" },
        { typeof(SalesmanSalesSummaryReport), """
            P NO,PRODUCT NAME,PACKING,RAVI,AMT,SUNIL,AMT
            1,Paracetamol,10s,5,500,2,200
            2,Crocin,10s,0,0,0,0
            ,TOTAL,,5,500,2,200
            """, "Total sales", "Rs 700" },
        { typeof(SalesmanCollectionSummaryReport), """
            SALESMAN NAME,CURRENT,CURR CASH,CURR CH/DD,PREVIOUS,PREV CASH,PREV CH/DD,TOTAL,CASH,CH/DD,NO OF PARTY,NO OF BILLS
            Ravi,200,200,0,100,50,50,300,250,50,4,6
            Sunil,150,100,50,50,50,0,200,150,50,2,3
            GRAND TOTAL,350,300,50,150,100,50,500,400,100,6,9
            """, "Total collection", "Rs 500" },
        { typeof(SalesmanHqtrMboReport), """
            HQtr NAME,TOTAL MBO'S,LIVE MBO'S,SALE(Q),CONT.%
            Pune,10,8,500,62.5
            Nashik,6,3,300,37.5
            TOTAL,16,11,800,100
            """, "Total MBOs", "16" },
        { typeof(SalesmanCompanySalesmanContributionReport), """
            OVERALL / COMPANY / SALESMAN DETAILS,VALUE,SALES,%,OUTSTANDING,%,CREDIT,%
            OVERALL DETAILS,,,,,,,
            TOTAL SALES,1000,,,,,,
            COMPANY DETAILS,,,,,,,
            Cipla,,600,60,100,50,20,40
            Sun,,400,40,100,50,30,60
            SALESMAN DETAILS,,,,,,,
            Ravi,,700,70,150,75,40,80
            """, "Total sales", "Rs 1,000" },
        { typeof(SalesmanWiseAnalysisReport), """
            DATE / SALESMAN,NO OF BILLS,NO OF PARTY,QTY,FREE,RPL,TOTAL QTY,N PROD,U PROD,SALES VALUE,D1,D2,D3,D4,DISC RS,NET VALUE,TAX,CD,OTHER,ROUND,GROSS
            Ravi,,,,,,,,,,,,,,,,,,,,
            01/04/24,2,2,10,0,0,10,2,2,1000,0,0,0,0,50,950,50,0,0,0,1000
            TOTAL,2,2,10,0,0,10,2,2,1000,0,0,0,0,50,950,50,0,0,0,1000
            Sunil,,,,,,,,,,,,,,,,,,,,
            02/04/24,1,1,5,0,0,5,1,1,500,0,0,0,0,0,500,25,0,0,0,525
            TOTAL,1,1,5,0,0,5,1,1,500,0,0,0,0,0,500,25,0,0,0,525
            GRAND TOTAL,3,3,15,0,0,15,3,3,1500,0,0,0,0,50,1450,75,0,0,0,1525
            """, "Net value", "Rs 1,450" },
        { typeof(ComparativeSopcCompanyWiseReport), """
            COMPANY,OP STOCK QTY,OP STOCK AMT,PUR QTY,PUR AMT,PUR GROSS,SALE QTY,SALE AMT,CL STOCK QTY,CL STOCK AMT,COLLECTIONS,PAYMENTS,OUTSTANDINGS
            Cipla,10,1000,5,500,500,8,900,7,700,800,400,100
            Sun,4,400,2,200,200,3,300,3,300,250,100,50
            """, "Sales", "Rs 1,200" },
        { typeof(ComparativeSopcProductWiseReport), """
            PRODUCT NAME,OP QTY,OP STOCK VALUE,PURCHASE QTY,PURCHASE AMT,SALES QTY,SALES AMT,CL STOCK QTY,CL STOCK AMT
            Paracetamol,10,100,20,200,25,400,5,50
            Crocin,5,75,5,75,2,60,8,120
            TOTAL,15,175,25,275,27,460,13,170
            """, "Sales", "Rs 460" },
        { typeof(StockBatchWiseReport), """
            PNO,PRODUCT NAME,PACK,BATCH,EXP DATE,OP QTY,PUR QTY,SALE QTY,CL QTY,CL AMT
            1,Paracetamol,10s,B1,31/12/25,10,5,3,12,120
            ,,,B2,30/06/26,0,10,2,8,80
            ,TOTAL,,,,10,15,5,20,200
            """, "Closing value", "Rs 200" },
        { typeof(AnalysisCollectionCompanyWiseReport), """
            DATE,PARTICULARS,M. NO,AMT,PAY. MODE,SALES EXEC
            01/04/24,Apollo,M1,1000,CASH,Ravi
            02/04/24,Medplus,M2,500,CHQ,Sunil
            ,TOTAL,,1500,,
            """, "Total collection", "Rs 1,500" },
        { typeof(AccountTrialBalanceReport), """
            Pcode,Name,HQtr,Op. Dr,Op. Cr,Debit,Credit,Cl.Bl. Dr,Cl.Bl. Cr
            ,Sundry Debtors,,,,,,,
            P1,Apollo,Pune,0,0,1000,400,600,0
            P2,Medplus,Pune,0,0,500,500,0,0
            ,Group Total:,,0,0,1500,900,600,0
            """, "Period debit", "Rs 1,500" },
        { typeof(AccountsProfitLossReport), """
            Liabilities,Amount,Assets,Amount,G.Total
            Opening Stock,100,Closing Stock,60,
            PURCHASE,500,SALE,550,
            EXPENSES(DIRECT),50,Gross Loss,40,
            """, "Sales", "Rs 550" },
        { typeof(DmwDailyInventoryReport), """
            DATE,CASH SALE,CREDIT SALE,TOTAL SALE,PURCHASE,COLLECTION,EXPENSE
            01/04/24,100,200,300,150,250,20
            02/04/24,50,50,100,0,80,10
            """, "Total sales", "Rs 400" },
        { typeof(InventorySaleAllBillReport), SaleBills, "Total sale", "Rs 2,750" },
        { typeof(ManagementOverallAsmReport), """
            ASM,Target,Sale,Sample
            Ravi,1000,900,10
            Sunil,500,600,5
            Total,1500,1500,15
            """, "Total Sale", "Rs 1,500" },
        { typeof(TerritoryAnalyticsReport), Territory, "Top Territory", "Pune" },
    };

    /// <summary>
    /// A title line sits above the header, so the reader has to look past it; the three bills add
    /// to 1000+250+1500 = 2,750, the same as the TOTAL row.
    /// </summary>
    internal const string SaleBills = """
        Bill Register
        S.NO,BILL DATE,BILL NO,PARTY NAME,BILL AMT
        1,01/04/24,S-1,Apollo,1000
        2,15/04/24,S-2,Medplus,250
        3,02/05/24,S-3,Apollo,1500
        ,,,TOTAL,2750
        """;

    /// <summary>
    /// Pune's sale of 1100 beats Nashik's 600, so Pune is the expected top territory; the Total row
    /// must not be picked even though its 1700 is larger.
    /// </summary>
    internal const string Territory = """
        HQtr,Budget,Target,Sale,Expense
        Pune,1200,1000,1100,100
        Nashik,800,800,600,90
        Total,2000,1800,1700,190
        """;

    [Theory]
    [MemberData(nameof(Exports))]
    public void EachReportTypeGivesItsAnalysis(Type handler, string csv, string metric, string expected)
    {
        // The theory-data property named Exports hides the helper class inside this class, so the
        // helper is reached through its namespace.
        var sheet = Engine.Tests.Exports.Read("export.csv", csv);
        // No key is passed, so the handler is chosen from the sheet's content alone.
        var detected = new ReportEngine().Detect(sheet);
        Assert.IsType(handler, detected);

        var result = detected!.Generate(sheet);
        // Metric looks the label up with Single, so a missing or repeated label fails the test as
        // well as a wrong value.
        Assert.Equal(expected, result.Metric(metric));
        Assert.NotEmpty(result.Sections);
        // At least one section must have a first chart whose series carry points; a chart with
        // empty series does not count.
        Assert.Contains(result.Sections, section => section.Charts.Count > 0 && section.Charts[0].Series.Any(series => series.Points.Count > 0));
    }
}
