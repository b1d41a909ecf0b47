/*
 * Rebuilds the stored measurement-analysis rows for a measurement after it is saved, and answers a
 * WBS-group lookup query. AfterMeasurementSave takes the 2D path when the measurement dataset
 * holds a Fig2dAreasEx table. That path loads the existing analysis rows for the measurement (and
 * project, when given) and marks them all deleted. It then walks each live area row, fetches its
 * analysis from the project domain and adds fresh rows through SetValues2d. The rebuilt table is
 * written back in one UpdateDB call keyed on project, measurement, WBS item, instance and figure
 * columns, and DataOp runs a separate query chosen by an op code.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Linq;
using ILVSLib;
using ILVSLib.Datastores;
using HostServices;
namespace ampIntfc
{
    public enum ampDataOpCode
    {
        docGetWBSGroup = 0
    }

    /// <summary>
    /// Parameters for DataOp; AMPId is formatted straight into the query as an integer.
    /// </summary>
    public class ampDataOpParams
    {
        public ampDataOpCode OpCode { get; set; }
        public int AMPId { get; set; }
    }

    public class ampInterface
    {
        /// <summary>
        /// Appends one analysis row to dt, drawing values from the figure calculation when given,
        /// else from the instance row, else from the measurement row.
        /// </summary>
        void SetValues2d(DataTable dt, String rowCode, Guid wpGID, MeasurementsAnalysisRow msrmntRow, MeasurementsAnalysisRow instanceRow, FigureCalculation figCalc, String formula, String formulaNoSymbols, double wiValue, int instanceNo, int totInstances, String projId) {
            const int SIGN_POSITIVE = 1;

            DataRow dtrow = dt.NewRow();
            if(!String.IsNullOrEmpty(projId))
                dtrow[comDataset.MeasurementsAnalysis.Fields.ProjGID] = projId;
            dtrow[comDataset.MeasurementsAnalysis.Fields.MSRMNTGID] = msrmntRow.Id;
            dtrow[comDataset.MeasurementsAnalysis.Fields.WPGID] = wpGID;
            dtrow[comDataset.MeasurementsAnalysis.Fields.InstanceNo] = instanceNo;
            dtrow[comDataset.MeasurementsAnalysis.Fields.FigNo] = 0;
            // A figure calculation always makes the row a Calculation row, whatever the instance
            // or measurement type is.
            dtrow[comDataset.MeasurementsAnalysis.Fields.RowType] = (figCalc != null ? MeasurementsAnalysisRowType.Calculation : (instanceRow == null ? msrmntRow.RowType : instanceRow.RowType));
            dtrow[comDataset.MeasurementsAnalysis.Fields.RowCode] = rowCode;
            // The first instance reuses the measurement's description, so a single-instance
            // measurement reads like the measurement itself.
            dtrow[comDataset.MeasurementsAnalysis.Fields.Description] = (instanceRow != null && instanceNo != 1 ? instanceRow.Description : msrmntRow.Description);
            dtrow[comDataset.MeasurementsAnalysis.Fields.MsrmntType] = msrmntRow.MsrmntType; //for BI requirments, the meas type of instances are the same as main inst
            // Without an instance the sign is positive (1); the sign also scales Value below, so a
            // sign of -1 with a value of 5 stores -5.
            int instanceSign = instanceRow == null ? SIGN_POSITIVE : instanceRow.InstanceSign;

            dtrow[comDataset.MeasurementsAnalysis.Fields.Sign] = instanceSign;
            dtrow[comDataset.MeasurementsAnalysis.Fields.InstanceParams] = (instanceRow == null ? "" : instanceRow.InstanceParams);
            dtrow[comDataset.MeasurementsAnalysis.Fields.Formula] = ilLIB.Func2Calc(formula);
            string s1 = ilLIB.Func2Calc(formulaNoSymbols);
            // A non-positive sign wraps the formula, e.g. "2*3" becomes "-(2*3)"; an empty result
            // stays empty rather than becoming "-()".
            dtrow[comDataset.MeasurementsAnalysis.Fields.FormulaNoSymbols] = (s1 == "" ? "" : (instanceSign == SIGN_POSITIVE ? s1 : String.Format("-({0})", s1)));
            dtrow[comDataset.MeasurementsAnalysis.Fields.FigType] = "";

            dtrow[comDataset.MeasurementsAnalysis.Fields.Value] = instanceSign * (figCalc == null ? (instanceRow == null ? msrmntRow.Value : instanceRow.Value) : figCalc.Value);
            dtrow[comDataset.MeasurementsAnalysis.Fields.Expression] = ilLIB.Num2Calc(figCalc == null ? (instanceRow == null ? msrmntRow.Expression : instanceRow.Expression) : figCalc.Expression);
            bool isFormula = !String.IsNullOrEmpty(formula);
            // Count is filled only for Length measurements with no formula, from the instance's
            // WPValue or, without an instance, the measurement's; every other case stores 0.
            dtrow[comDataset.MeasurementsAnalysis.Fields.Count] = (isFormula ? 0 : (msrmntRow.MsrmntType == (int)MsrmntType.Length ? (instanceRow == null ? msrmntRow.WPValue : instanceRow.WPValue) : 0));

            //Only a rectangle figure without a formula gets its width & length columns assigned; otherwise they default to 0.
            if ((figCalc == null || (figCalc.FigType.IndexOf("R") != 0)) || isFormula)
            {
                //Not a rectangle
                dtrow[comDataset.MeasurementsAnalysis.Fields.Width] = 0;         
                dtrow[comDataset.MeasurementsAnalysis.Fields.Length] = 0;         
            }
            else
            {
                //Rectangle
                s1 = figCalc.Expression;
                // A rectangle expression is read as width*length: the text before the first "*"
                // goes to Width and the rest left in s1 by the ref call goes to Length, so "3*4"
                // gives 3 and 4.
                dtrow[comDataset.MeasurementsAnalysis.Fields.Width] = ilLIB.s2d(ilStandardLIB.ilStandardLIB.StrUpToToken(ref s1, "*"));      
                dtrow[comDataset.MeasurementsAnalysis.Fields.Length] = ilLIB.s2d(s1);
            }
            //set the value by default to 0 until we get a new pmweb version that will supply the new parameters by instances.
            dtrow[comDataset.MeasurementsAnalysis.Fields.Height] = 0;         

            dtrow[comDataset.MeasurementsAnalysis.Fields.WIValue] = wiValue;      
           
            dt.Rows.Add(dtrow);
           
        }

        /// <summary>
        /// Counts the calculations that would yield a result row: length figures for Length
        /// measurements, non-length figures for FormArea. Any other measurement type counts 0.
        /// </summary>
        int CountInstanceResultFigsRows(IEnumerable<MeasurementFigure> figs, int msrmntType)
        {
            int retVal = 0;
            foreach (MeasurementFigure mf in figs)
            {
                foreach (FigureCalculation fc in mf.FigAnalysis.Calcs)
                    if (fc.FigIsLen && msrmntType == (int)MsrmntType.Length ||
                        !fc.FigIsLen && msrmntType == (int)MsrmntType.FormArea)
                        retVal++;
            }
            return retVal;
        }

        /// <summary>
        /// Wraps the GUID in braces, e.g. "{…}" around the standard hyphenated form, for the query
        /// that has no project filter.
        /// </summary>
        String GuidToStr(Guid guid)
        {
            return "{" + guid.ToString() + "}";
        }

        void AfterMeasurementSave2d(IProjectDomain projectDomain, IMeasurement msrmnt, object txn, String projId, Datastore datastore) {
            Guid MsrmntGID = msrmnt.MsrmntIdOriginal;
            //Delete Existing Rows
            String cmdText = (String.IsNullOrEmpty(projId) ? String.Format("Select * From {0} Where (MSRMNTGID = {1})",
                comDataset.MeasurementsAnalysis.TableName, GuidToStr(MsrmntGID)
                )
                : String.Format("Select * From {0} Where (MSRMNTGID = '{1}') and (ProjGID = '{2}')",
                comDataset.MeasurementsAnalysis.TableName, MsrmntGID.ToString(), projId.Replace("'", "''")));

            // Both query branches select only this measurement's rows, so the deletes below touch
            // no other measurement; the project branch doubles single quotes in projId.
            DataTable dtableDynamicInfo = datastore.CreateAndLoadDatatable(comDataset.MeasurementsAnalysis.TableName, cmdText);
            
            //Clear all rows, in order to populate them again
            foreach (DataRow row in dtableDynamicInfo.Rows)
                row.Delete();

            foreach (DataRow row in msrmnt.MsrmntDataset.Tables[comDataset.Fig2dAreasEx.TableName].Rows)
            {
                // Rows already deleted in the measurement dataset yield no analysis rows.
                if (row.RowState == DataRowState.Deleted) continue;

                //Get the WBSItem ID for this row
                Guid WBSItemId = new Guid(row[comDataset.Fig2dAreasEx.Fields.WPGID].ToString());

                //Get the measurement & instances
                IMeasurementsAnalysis  msrAna = projectDomain.GetMeasurementAnalysis(new MsrmntAnalysisParams()
                {
                    Msrmnt = msrmnt,
                    WBSItemId = WBSItemId
                });

                MeasurementsAnalysisRow msrmntRow = msrAna.MeasurementsList[0];

                // Unit measurements get a single row with instance number 0 and no per-instance or
                // per-figure detail.
                if (msrmntRow.MsrmntType == (int)MsrmntType.Unit)
                {
                    SetValues2d(dtableDynamicInfo, rowCode: "R", wpGID: WBSItemId, msrmntRow: msrmntRow, instanceRow: null, figCalc: null,
                        formula: msrmntRow.Formula, formulaNoSymbols: msrmntRow.FormulaNoSymbols, wiValue:msrmntRow.WPValue,
                        instanceNo: 0/*no instances*/, totInstances: 1/*considererd as 1 instance*/, projId: projId);

                    continue;
                }

                // FormArea instances of these option types always take the single summary row
                // instead of a per-figure row.
                List<int> instTypesToIgnore = new List<int>() { (int)MsrmntInstanceOption.ReplaceLenFactor,
                   (int)MsrmntInstanceOption.Lumpsum, (int)MsrmntInstanceOption.Percentage };
                int instanceNo = 0;
                foreach (MeasurementsAnalysisRow instance in msrAna.InstancesList)
                {
                    // instanceNo is a 1-based position in InstancesList, while figures are matched
                    // on the instance's own InstanceNo.
                    instanceNo++;

                    IEnumerable<MeasurementFigure> figs = msrAna.FiguresList.Where(f => f.MsrmntId == MsrmntGID &&
                        f.InstanceNo == instance.InstanceNo);

                    // Exactly one matching calculation allows a per-figure row; zero or several
                    // fall back to one summary row for the instance. Types other than Length and
                    // FormArea count 0, so they fall back too.
                    bool justOneRow = CountInstanceResultFigsRows(figs, msrmntRow.MsrmntType) == 1;
                    
                    
                    // Quantity and Area2d measurements always get one summary row per instance.
                    if (msrmntRow.MsrmntType == (int)MsrmntType.Quantity || 
                        (msrmntRow.MsrmntType == (int)MsrmntType.FormArea && instTypesToIgnore.IndexOf(instance.InstanceType) >= 0) ||
                        msrmntRow.MsrmntType == (int)MsrmntType.Area2d  ||
                        !justOneRow) {

                        SetValues2d(dtableDynamicInfo, rowCode: "R", wpGID: WBSItemId, msrmntRow: msrmntRow, instanceRow: instance, figCalc: null,
                            formula: msrmntRow.Formula, formulaNoSymbols: instance.FormulaNoSymbols, wiValue:instance.WPValue,
                            instanceNo: instanceNo, totInstances: msrAna.InstancesList.Count, projId: projId);

                        continue;
                    }

                    // After the row from the first matching calculation is written, finish breaks
                    // the outer figure loop as well, so each instance adds at most one row here.
                    bool finish = false;
                    foreach (MeasurementFigure mf in figs)
                    {
                        foreach (FigureCalculation fc in mf.FigAnalysis.Calcs)
                            if ((fc.FigType == "LEN" && msrmntRow.MsrmntType == (int)MsrmntType.Length) ||
                                (fc.FigType != "LEN" && msrmntRow.MsrmntType == (int)MsrmntType.FormArea)) {

                                SetValues2d(dtableDynamicInfo, rowCode: "R", wpGID: WBSItemId, msrmntRow: msrmntRow, instanceRow: instance, figCalc: fc,
                                    formula: msrmntRow.Formula, formulaNoSymbols: instance.FormulaNoSymbols, wiValue:instance.WPValue,
                                    instanceNo: instanceNo, totInstances: msrAna.InstancesList.Count, projId: projId);

                                finish = true;
                                break;
                                
                            }
                        if (finish) break;
                    }
                }
            }

            // ProjGID joins the key only when a project id was given, matching the query that
            // loaded the rows; FigNo is always 0 in rows added by SetValues2d.
            String keyFields = (String.IsNullOrEmpty(projId) ? "" : comDataset.MeasurementsAnalysis.Fields.ProjGID + ",") +
                comDataset.MeasurementsAnalysis.Fields.MSRMNTGID + "," +
                comDataset.MeasurementsAnalysis.Fields.WPGID + "," +
                comDataset.MeasurementsAnalysis.Fields.InstanceNo + "," +
                comDataset.MeasurementsAnalysis.Fields.FigNo
                ;

            // The caller's txn is passed along, so the deletes and inserts go through the same
            // transaction object.
            datastore.UpdateDB(dtableDynamicInfo, comDataset.MeasurementsAnalysis.TableName, 
                datastore.GetCommands(dtableDynamicInfo ,comDataset.MeasurementsAnalysis.TableName, keyFields), txn, null, null);

        }

        void AfterMeasurementSaveRebars(IProjectDomain projectDomain, IMeasurement msrmnt, object txn, String projId, Datastore datastore) {
            if(msrmnt.WBSItemsAffected == null || msrmnt.WBSItemsAffected.Count == 0) return;
        }

        public void AfterMeasurementSave(IProjectDomain projectDomain, IMeasurement msrmnt, object txn, String projId,
            Datastore datastore)
        {
            // A missing table yields null from the Tables indexer, which routes the save to the
            // rebar path.
            if (msrmnt.MsrmntDataset.Tables[comDataset.Fig2dAreasEx.TableName] != null)
                AfterMeasurementSave2d(projectDomain, msrmnt, txn, projId, datastore);
            else 
                AfterMeasurementSaveRebars(projectDomain, msrmnt, txn, projId, datastore);
        }

        public DataTable DataOp(Datastore datastore, String projId, object opPrms)
        {
            // Any other parameter type, or an unhandled op code, makes DataOp return null.
            ampDataOpParams prms = opPrms as ampDataOpParams;
            if (prms != null)
                switch (prms.OpCode)
                {
                    case ampDataOpCode.docGetWBSGroup:
                        // Selects billable work packages linked to the given AMP id, narrowed to
                        // the project when projId is set, with its single quotes doubled.
                        String cmdText = String.Format("Select * From alcPMWPsInterfaceToAMP Where (AMPId = {0}) and (WPType = {1}) ", prms.AMPId, (int)WPType.Billable) +
                            (String.IsNullOrEmpty(projId) ? "" : " and (" + comDataset.alcDocs.Fields.ProjGID + " = '" + projId.Replace("'", "''") + "')" );
                        return datastore.CreateAndLoadDatatable("GetWBSEntry", cmdText);
                }
            return null;
        }

    }
}
