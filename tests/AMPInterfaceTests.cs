/*
 * Runs ampInterface against a fresh SQLite file for each test. Each test creates the schema and
 * seeds a row of another project for the example measurement. It then saves measurements through
 * AfterMeasurementSave and reads MeasurementsAnalysis back, sorted by project, WBS item and
 * instance. The checks cover replacing a measurement's rows for one project or for all projects,
 * when a figure calculation becomes the row itself, and DataOp's WBS group lookup.
 */
using System;
using System.Data;
using System.IO;
using System.Linq;
using System.Text.Json;
using Microsoft.Data.Sqlite;
using ampIntfc;
using HostServices;
using ILVSLib;
using ILVSLib.Datastores;
using Xunit;

public class AMPInterfaceTests
{
    const String MSRMNTGID = "6f1c2a4e-0b7d-4c1e-9a53-2d8e7f0c1a01";
    /// <summary>
    /// Path.GetTempFileName creates a new empty file, and xUnit builds a new class instance per
    /// test, so no test sees another's rows.
    /// </summary>
    String connectionString = "Data Source=" + Path.GetTempFileName();
    Datastore datastore;
    ampInterface amp = new ampInterface();

    public AMPInterfaceTests()
    {
        Execute(File.ReadAllText("Schema.sql"));
        //Another project's row of the example measurement
        Execute("Insert Into MeasurementsAnalysis (ProjGID, MSRMNTGID, WPGID, InstanceNo, FigNo) Values ('P2', '" + MSRMNTGID + "', 'x', 1, 0)");
        datastore = new Datastore(connectionString);
    }

    void Execute(String sql)
    {
        using (SqliteConnection conn = new SqliteConnection(connectionString))
        {
            conn.Open();
            new SqliteCommand(sql, conn).ExecuteNonQuery();
        }
    }

    /// <summary>
    /// Returns every row of the table in a fixed order, so the tests can pick rows by position.
    /// </summary>
    DataRow[] Save(Measurement msrmnt, String projId)
    {
        amp.AfterMeasurementSave(new ProjectDomain(), msrmnt, null, projId, datastore);
        return datastore.CreateAndLoadDatatable("MeasurementsAnalysis", "Select * From MeasurementsAnalysis Order By ProjGID, WPGID, InstanceNo")
            .Rows.Cast<DataRow>().ToArray();
    }

    DataRow[] SaveExample(String projId)
    {
        return Save(JsonSerializer.Deserialize<Measurement>(File.ReadAllText("measurement.json")), projId);
    }

    [Fact]
    public void AfterMeasurementSaveReplacesTheMeasurementsRowsOfTheProject()
    {
        // Saving twice must replace the first save's rows, not add to them. Five rows means four
        // P1 rows plus the seeded P2 row, left alone.
        SaveExample("P1");
        DataRow[] rows = SaveExample("P1");

        Assert.Equal(new Object[] { "P1", "P1", "P1", "P1", "P2" }, rows.Select(r => r["ProjGID"]));
        // Rows are sorted by WPGID before InstanceNo, so 1 coming before 0 means the first two
        // rows belong to different WBS items.
        Assert.Equal(new Object[] { 1L, 0L, 1L, 2L, 1L }, rows.Select(r => r["InstanceNo"]));
        //Slab: the rectangle calc's row
        Assert.Equal((long)MeasurementsAnalysisRowType.Calculation, rows[0]["RowType"]);
        // The 12 is the width 3 times the length 4.
        Assert.Equal(new Object[] { 12.0, 3.0, 4.0 }, new[] { rows[0]["Value"], rows[0]["Width"], rows[0]["Length"] });
        //Unit item: one row, no instances
        Assert.Equal("Slab count", rows[1]["Description"]);
        //Quantity: the second instance is deducted
        Assert.Equal(new Object[] { "Columns", 4.0, "4" }, new[] { rows[2]["Description"], rows[2]["Value"], rows[2]["FormulaNoSymbols"] });
        // A deducted instance gets a negative value, and its formula is wrapped as -(...).
        Assert.Equal(new Object[] { "Opening", -1.0, "-(1)" }, new[] { rows[3]["Description"], rows[3]["Value"], rows[3]["FormulaNoSymbols"] });
    }

    [Fact]
    public void AfterMeasurementSaveWithoutProjectReplacesTheMeasurementsRowsOfEveryProject()
    {
        // The seeded P2 row has the same measurement id, so with a null project it is deleted as
        // well. All four rows left come from the second save.
        SaveExample(null);
        DataRow[] rows = SaveExample(null);

        Assert.Equal(4, rows.Length);
        Assert.All(rows, r => Assert.Equal(DBNull.Value, r["ProjGID"]));
    }

    /// <summary>
    /// Builds one measurement with one instance of value 5 under a random WBS item id. Each figure
    /// calc's Value is the length of its type name (LEN 3, RECT 4), so the stored Value shows which
    /// calc won or whether the instance kept its 5.
    /// </summary>
    DataRow SaveOne(MsrmntType msrmntType, MsrmntInstanceOption instanceType, String formula, params String[] figTypes)
    {
        Guid msrmntId = Guid.NewGuid();
        MeasurementsAnalysis analysis = new MeasurementsAnalysis();
        analysis.MeasurementsList.Add(new MeasurementsAnalysisRow() { Id = msrmntId, MsrmntType = (int)msrmntType, Formula = formula });
        analysis.InstancesList.Add(new MeasurementsAnalysisRow() { RowType = MeasurementsAnalysisRowType.Instance, InstanceNo = 1,
            InstanceType = (int)instanceType, InstanceSign = 1, Value = 5, WPValue = 5 });
        MeasurementFigure figure = new MeasurementFigure() { MsrmntId = msrmntId, InstanceNo = 1 };
        figure.FigAnalysis.Calcs.AddRange(figTypes.Select(t => new FigureCalculation() { FigType = t, Expression = "3*4", Value = t.Length }));
        analysis.FiguresList.Add(figure);
        Measurement msrmnt = new Measurement() { MsrmntIdOriginal = msrmntId };
        msrmnt.Analyses.Add(Guid.NewGuid(), analysis);
        // Single needs exactly one row for the new measurement; fresh ids keep earlier SaveOne
        // calls in the same test from matching.
        return Save(msrmnt, "P1").Single(r => r["MSRMNTGID"].Equals(msrmntId.ToString()));
    }

    [Fact]
    public void AfterMeasurementSaveKeepsACalcRowOnlyForASingleMatchingCalc()
    {
        // Only the LEN calc matches a Length measurement, so the row carries its Value 3, a Count
        // of 5 like the instance value, and Width 0.
        DataRow length = SaveOne(MsrmntType.Length, MsrmntInstanceOption.Normal, "", "LEN", "RECT");
        Assert.Equal(new Object[] { (long)MeasurementsAnalysisRowType.Calculation, 3.0, 5.0, 0.0 },
            new[] { length["RowType"], length["Value"], length["Count"], length["Width"] });

        // A FormArea with a formula still gets a calc row, but with Width and Count 0.
        DataRow withFormula = SaveOne(MsrmntType.FormArea, MsrmntInstanceOption.Normal, "A*B", "RECT");
        Assert.Equal(new Object[] { (long)MeasurementsAnalysisRowType.Calculation, 0.0, 0.0 },
            new[] { withFormula["RowType"], withFormula["Width"], withFormula["Count"] });

        // A lumpsum instance, or two matching calcs, leave the instance row with its value 5.
        foreach (DataRow instanceRow in new[] { SaveOne(MsrmntType.FormArea, MsrmntInstanceOption.Lumpsum, "", "RECT"),
            SaveOne(MsrmntType.FormArea, MsrmntInstanceOption.Normal, "", "RECT", "RECT") })
            Assert.Equal(new Object[] { (long)MeasurementsAnalysisRowType.Instance, 5.0 }, new[] { instanceRow["RowType"], instanceRow["Value"] });
    }

    [Fact]
    public void DataOpReturnsTheAMPsBillableWBSEntries()
    {
        // Only AMP 7 rows with 1 in the last column count: b has 0 and d belongs to AMP 8.
        Execute("Insert Into alcPMWPsInterfaceToAMP Values (7, 'P1', 'a', 1), (7, 'P1', 'b', 0), (7, 'P2', 'c', 1), (8, 'P1', 'd', 1)");
        ampDataOpParams prms = new ampDataOpParams() { OpCode = ampDataOpCode.docGetWBSGroup, AMPId = 7 };

        Assert.Equal(new Object[] { "a" }, amp.DataOp(datastore, "P1", prms).Rows.Cast<DataRow>().Select(r => r["WPGID"]));
        // A null project drops the project filter, which adds P2's c.
        Assert.Equal(new Object[] { "a", "c" }, amp.DataOp(datastore, null, prms).Rows.Cast<DataRow>().Select(r => r["WPGID"]));
        // Passing 7 in place of an ampDataOpParams gives null.
        Assert.Null(amp.DataOp(datastore, "P1", 7));
    }
}
