// Does the host program's part: dotnet run --project example -- DB MEASUREMENT.json AMPID [PROJID]
using System;
using System.Data;
using System.IO;
using System.Text.Json;
using ampIntfc;
using HostServices;
using ILVSLib.Datastores;

// Reads a measurement from the JSON file in the second argument and saves it through
// AfterMeasurementSave into the SQLite file in the first. It then prints the whole
// MeasurementsAnalysis table and the WBS group that DataOp returns for the AMP id.
Datastore datastore = new Datastore("Data Source=" + args[0]);
Measurement msrmnt = JsonSerializer.Deserialize<Measurement>(File.ReadAllText(args[1]));
// Without a fourth argument the project is null.
String projId = args.Length > 3 ? args[3] : null;
ampInterface amp = new ampInterface();

amp.AfterMeasurementSave(new ProjectDomain(), msrmnt, null, projId, datastore);
Print(datastore.CreateAndLoadDatatable("MeasurementsAnalysis", "Select * From MeasurementsAnalysis"));
// int.Parse throws if the third argument is not a whole number.
Print(amp.DataOp(datastore, projId, new ampDataOpParams() { OpCode = ampDataOpCode.docGetWBSGroup, AMPId = int.Parse(args[2]) }));

void Print(DataTable dt)
{
    Console.WriteLine(dt.TableName + ":");
    foreach (DataRow row in dt.Rows)
        Console.WriteLine(String.Join(" | ", row.ItemArray));
}
