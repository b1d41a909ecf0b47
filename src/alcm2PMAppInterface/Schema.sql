CREATE TABLE MeasurementsAnalysis (ProjGID TEXT, MSRMNTGID TEXT, WPGID TEXT, InstanceNo INTEGER, FigNo INTEGER,
    RowType INTEGER, RowCode TEXT, Description TEXT, MsrmntType INTEGER, Sign INTEGER, InstanceParams TEXT,
    Formula TEXT, FormulaNoSymbols TEXT, FigType TEXT, Value REAL, Expression TEXT, Count REAL,
    Width REAL, Length REAL, Height REAL, WIValue REAL);
CREATE TABLE alcPMWPsInterfaceToAMP (AMPId INTEGER, ProjGID TEXT, WPGID TEXT, WPType INTEGER);
