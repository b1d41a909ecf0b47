// Stand-in for the maker's host libraries ILVSLib, ilStandardLIB and HostServices, which cannot be had:
// only the members that AMPInterface.cs uses, and the plain host classes that hand it a saved measurement.
using System;
using System.Collections.Generic;
using System.Data;
using System.Globalization;
using System.Linq;
using ILVSLib;
namespace ILVSLib
{
    public enum MsrmntType { Unit, Quantity, Length, FormArea, Area2d }

    public enum MsrmntInstanceOption { Normal, ReplaceLenFactor, Lumpsum, Percentage }

    public enum WPType { Regular, Billable }

    public enum MeasurementsAnalysisRowType { Measurement, Instance, Calculation }

    public static class comDataset
    {
        public static class MeasurementsAnalysis
        {
            public const String TableName = "MeasurementsAnalysis";
            public static class Fields
            {
                public const String ProjGID = "ProjGID", MSRMNTGID = "MSRMNTGID", WPGID = "WPGID", InstanceNo = "InstanceNo",
                    FigNo = "FigNo", RowType = "RowType", RowCode = "RowCode", Description = "Description", MsrmntType = "MsrmntType",
                    Sign = "Sign", InstanceParams = "InstanceParams", Formula = "Formula", FormulaNoSymbols = "FormulaNoSymbols",
                    FigType = "FigType", Value = "Value", Expression = "Expression", Count = "Count", Width = "Width",
                    Length = "Length", Height = "Height", WIValue = "WIValue";
            }
        }

        public static class Fig2dAreasEx
        {
            public const String TableName = "Fig2dAreasEx";
            public static class Fields { public const String WPGID = "WPGID"; }
        }

        public static class alcDocs
        {
            public static class Fields { public const String ProjGID = "ProjGID"; }
        }
    }

    public class MeasurementsAnalysisRow
    {
        public Guid Id { get; set; }
        public MeasurementsAnalysisRowType RowType { get; set; }
        public int MsrmntType { get; set; }
        public int InstanceNo { get; set; }
        public int InstanceType { get; set; }
        public int InstanceSign { get; set; }
        public String Description { get; set; }
        public String InstanceParams { get; set; }
        public String Formula { get; set; }
        public String FormulaNoSymbols { get; set; }
        public String Expression { get; set; }
        public double Value { get; set; }
        public double WPValue { get; set; }
    }

    public class FigureCalculation
    {
        public String FigType { get; set; }
        public bool FigIsLen { get { return FigType == "LEN"; } }
        public String Expression { get; set; }
        public double Value { get; set; }
    }

    public class FigureAnalysis
    {
        public List<FigureCalculation> Calcs { get; set; } = new List<FigureCalculation>();
    }

    public class MeasurementFigure
    {
        public Guid MsrmntId { get; set; }
        public int InstanceNo { get; set; }
        public FigureAnalysis FigAnalysis { get; set; } = new FigureAnalysis();
    }

    public static class ilLIB
    {
        public static String Func2Calc(String formula) { return formula ?? ""; }

        public static String Num2Calc(String expression) { return expression ?? ""; }

        public static double s2d(String s)
        {
            double d;
            return double.TryParse(s, NumberStyles.Float, CultureInfo.InvariantCulture, out d) ? d : 0;
        }
    }
}

namespace ilStandardLIB
{
    public static class ilStandardLIB
    {
        //Returns the text before the token and leaves what follows it in s (all of s, and "" left, when there is no token).
        public static String StrUpToToken(ref String s, String token)
        {
            int pos = s.IndexOf(token);
            String retVal = pos < 0 ? s : s.Substring(0, pos);
            s = pos < 0 ? "" : s.Substring(pos + token.Length);
            return retVal;
        }
    }
}

namespace HostServices
{
    public interface IMeasurement
    {
        Guid MsrmntIdOriginal { get; }
        DataSet MsrmntDataset { get; }
        List<Guid> WBSItemsAffected { get; }
    }

    public interface IMeasurementsAnalysis
    {
        List<MeasurementsAnalysisRow> MeasurementsList { get; }
        List<MeasurementsAnalysisRow> InstancesList { get; }
        List<MeasurementFigure> FiguresList { get; }
    }

    public class MsrmntAnalysisParams
    {
        public IMeasurement Msrmnt { get; set; }
        public Guid WBSItemId { get; set; }
    }

    public interface IProjectDomain
    {
        IMeasurementsAnalysis GetMeasurementAnalysis(MsrmntAnalysisParams prms);
    }

    //The analysis the host worked out for one WBS item of a measurement.
    public class MeasurementsAnalysis : IMeasurementsAnalysis
    {
        public List<MeasurementsAnalysisRow> MeasurementsList { get; set; } = new List<MeasurementsAnalysisRow>();
        public List<MeasurementsAnalysisRow> InstancesList { get; set; } = new List<MeasurementsAnalysisRow>();
        public List<MeasurementFigure> FiguresList { get; set; } = new List<MeasurementFigure>();
    }

    //A saved 2d measurement as the host hands it in: its id and, for each WBS item id, its analysis.
    public class Measurement : IMeasurement
    {
        public Guid MsrmntIdOriginal { get; set; }
        public Dictionary<Guid, MeasurementsAnalysis> Analyses { get; set; } = new Dictionary<Guid, MeasurementsAnalysis>();
        public List<Guid> WBSItemsAffected { get { return Analyses.Keys.ToList(); } }

        public DataSet MsrmntDataset
        {
            get
            {
                DataSet ds = new DataSet();
                DataTable dt = ds.Tables.Add(comDataset.Fig2dAreasEx.TableName);
                dt.Columns.Add(comDataset.Fig2dAreasEx.Fields.WPGID, typeof(Guid));
                foreach (Guid wbsItemId in Analyses.Keys)
                    dt.Rows.Add(wbsItemId);
                return ds;
            }
        }
    }

    public class ProjectDomain : IProjectDomain
    {
        public IMeasurementsAnalysis GetMeasurementAnalysis(MsrmntAnalysisParams prms)
        {
            return ((Measurement)prms.Msrmnt).Analyses[prms.WBSItemId];
        }
    }
}
