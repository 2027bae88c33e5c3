/*
 * Wraps one NPOI workbook tied to a single file path. When forReading is true the constructor
 * loads an existing file; otherwise it creates an empty in-memory workbook. Either way it uses
 * HSSF for .xls and XSSF for .xlsx, according to the static FileExtension that the FileName setter
 * updates. Reading turns the first row into headers and each later row into a header-to-text
 * dictionary exposed through Rows. Writing fills a sheet through WriteDataWithHeaders and reaches
 * disk only on Save, and Dispose closes the workbook.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using NPOI.HSSF.UserModel;
using NPOI.SS.UserModel;
using NPOI.XSSF.UserModel;

namespace ZallaNix.Utilities.Files
{
    public class DMExcelManager : IDisposable
    {
        private string _fileName;
        private string _fileDirectory;
        private string _fullPath;
        private List<Dictionary<string, string>> _rows;
        private bool disposed;
        /// <summary>
        /// Static, so every instance shares it: setting FileName on one manager changes the format
        /// the next one initializes with.
        /// </summary>
        public static string FileExtension { get; set; } = ".xlsx";

        public DMExcelManager(string fileDirectory, string fileName, bool forReading = false)
        {
            // FileName is set before InitializeWorkbook, so FileExtension already reflects this
            // file when the workbook type is chosen.
            FileName = fileName;
            FileDirectory = fileDirectory;
            InitializeWorkbook(forReading);
        }

        public DMExcelManager(string fullPath, bool forReading = false)
        {
            FileDirectory = Path.GetDirectoryName(fullPath);
            FileName = Path.GetFileName(fullPath);
            InitializeWorkbook(forReading);
        }

        public bool WorkbookExists => Workbook != null;

        public string FileName
        {
            get
            {
                // An empty name falls back to dm_spreadsheet.xlsx and resets the shared extension
                // to .xlsx.
                if (string.IsNullOrEmpty(_fileName))
                {
                    _fileName = "dm_spreadsheet.xlsx";
                    FileExtension = ".xlsx";
                }

                return _fileName;
            }
            set
            {
                string fileName = value;
                if (string.IsNullOrEmpty(fileName)) return;

                string sExtension = Path.GetExtension(fileName);
                // Only .xls and .xlsx, compared case-sensitively, are accepted; any other name,
                // such as "report.csv" or "REPORT.XLSX", is ignored, leaving the previous name or
                // the default.
                if (!string.IsNullOrEmpty(sExtension) && (sExtension == ".xls" || sExtension == ".xlsx"))
                {
                    FileExtension = sExtension;
                    _fileName = fileName;
                }
            }
        }

        public string FileDirectory
        {
            get
            {
                // With no directory given, DMUtil.AppDataCompanyPath is called with the file name.
                if (string.IsNullOrEmpty(_fileDirectory))
                {
                    _fileDirectory = DMUtil.AppDataCompanyPath(FileName);
                }

                return _fileDirectory;
            }
            set => _fileDirectory = value;
        }

        public string FullPath
        {
            get
            {
                // Computed once and cached, so changing FileName or FileDirectory after the first
                // read does not move FullPath; the constructors read it during InitializeWorkbook.
                if (string.IsNullOrEmpty(_fullPath))
                {
                    _fullPath = Path.Combine(FileDirectory, FileName);
                }

                return _fullPath;
            }
        }

        public IWorkbook Workbook { get; set; }

        /// <summary>
        /// Column-oriented source for GetRows: each header maps to its values in row order.
        /// </summary>
        public Dictionary<string, List<string>> HeadersAndRowValues { get; set; }

        private Dictionary<int, string> Headers { get; set; }

        public List<Dictionary<string, string>> Rows
        {
            get
            {
                if (_rows == null)
                {
                    GetRows();
                }

                return _rows;
            }
        }

        /// <summary>
        /// Turns the column lists of HeadersAndRowValues into one dictionary per row. The row count
        /// comes from the first column, so every other column needs at least that many values.
        /// Example: {"A": [1,2], "B": [3,4]} gives rows {A:1, B:3} and {A:2, B:4}.
        /// </summary>
        public List<Dictionary<string, string>> GetRows()
        {
            _rows = new List<Dictionary<string, string>>();
            if (HeadersAndRowValues.Count == 0)
            {
                return _rows;
            }

            int count = HeadersAndRowValues.First().Value.Count;
            for (int i = 0; i < count; i++)
            {
                Dictionary<string, string> row = new Dictionary<string, string>();
                foreach (string s in HeadersAndRowValues.Keys)
                {
                    row.Add(s, HeadersAndRowValues[s][i]);
                }

                _rows.Add(row);
            }

            return _rows;
        }

        /// <summary>
        /// Returns -1 when there is no workbook or sheet, otherwise the number of rows read. It
        /// also replaces _rows, so Rows then returns these rows instead of building them from
        /// HeadersAndRowValues.
        /// </summary>
        public int ReadHeaderAndRows(ISheet sheet)
        {
            if (Workbook == null || sheet == null) return -1;

            Headers = new Dictionary<int, string>();
            _rows = new List<Dictionary<string, string>>();

            IRow headerRow = sheet.GetRow(0);
            // LastCellNum is one past the last cell, so the loop covers every header cell; blank
            // header cells are skipped, and their columns are not read.
            for (int i = headerRow.FirstCellNum; i < headerRow.LastCellNum; i++)
            {
                ICell cell = headerRow.GetCell(i);
                if (cell != null)
                {
                    string cellValue = cell.ToString();
                    Headers[i] = cellValue;
                }
            }

            // Data starts one after the first row that exists, while headers always come from row
            // 0; rows missing from the sheet are skipped.
            for (int i = sheet.FirstRowNum + 1; i <= sheet.LastRowNum; i++)
            {
                IRow row = sheet.GetRow(i);
                if (row == null) continue;

                Dictionary<string, string> rowDict = new Dictionary<string, string>();
                foreach (int index in Headers.Keys)
                {
                    // Missing cells are read as blank, giving "", so each row has a key for every
                    // header; two columns with the same header text share one key, and the later
                    // column wins.
                    ICell cell = row.GetCell(index, MissingCellPolicy.CREATE_NULL_AS_BLANK);
                    string header = Headers[index];
                    rowDict[header] = cell.ToString();
                }

                _rows.Add(rowDict);
            }

            return _rows.Count;
        }

        public int ReadHeaderAndRows()
        {
            if (Workbook != null && Workbook.NumberOfSheets > 0)
            {
                return ReadHeaderAndRows(Workbook.GetSheetAt(0));
            }

            return -1;
        }

        /// <summary>
        /// Returns the existing sheet of that name or creates it; gives false when there is no
        /// workbook or the name is empty.
        /// </summary>
        public bool GetOrCreateSheet(string sheetName, out ISheet sheet)
        {
            sheet = null;
            if (Workbook == null || string.IsNullOrEmpty(sheetName)) return false;

            sheet = Workbook.GetSheet(sheetName);
            if (sheet == null)
            {
                sheet = Workbook.CreateSheet(sheetName);
            }

            return sheet != null;
        }

        /// <summary>
        /// Values are written as text cells: row 0 holds the headers, and data row n goes to sheet
        /// row n + 1. Rows may differ in length.
        /// </summary>
        public void WriteDataWithHeaders(string sheetName, List<string> headers, List<List<string>> data)
        {
            if (GetOrCreateSheet(sheetName, out ISheet sheet))
            {
                IRow headerRow = sheet.CreateRow(0);
                for (int i = 0; i < headers.Count; i++)
                {
                    ICell cell = headerRow.CreateCell(i);
                    cell.SetCellValue(headers[i]);
                }

                for (int rowIdx = 0; rowIdx < data.Count; rowIdx++)
                {
                    IRow row = sheet.CreateRow(rowIdx + 1);
                    for (int colIdx = 0; colIdx < data[rowIdx].Count; colIdx++)
                    {
                        ICell cell = row.CreateCell(colIdx);
                        cell.SetCellValue(data[rowIdx][colIdx]);
                    }
                }
            }
        }

        public void Save()
        {
            // FileMode.Create replaces any existing file at FullPath.
            using (FileStream fs = new FileStream(FullPath, FileMode.Create, FileAccess.Write))
            {
                Workbook?.Write(fs, false);
            }
        }

        private int FindCellIndex(IRow headerRow, string headerName)
        {
            for (int i = headerRow.FirstCellNum; i < headerRow.LastCellNum; i++)
            {
                ICell cell = headerRow.GetCell(i);
                if (cell != null && cell.StringCellValue == headerName)
                {
                    return i;
                }
            }

            return -1;
        }

        private bool InitializeWorkbook(bool forReading)
        {
            if (forReading)
            {
                return InitializeWorkbookForRead();
            }
            return InitializeWorkbookForWrite();
        }

        private bool InitializeWorkbookForRead()
        {
            if (string.IsNullOrEmpty(FullPath)) return false;

            try
            {
                // A missing file leaves Workbook null and returns false; callers see this through
                // WorkbookExists, because the constructors ignore the result.
                if (File.Exists(FullPath))
                {
                    using (FileStream fs = new FileStream(FullPath, FileMode.Open, FileAccess.Read))
                    {
                        if (FileExtension == ".xls")
                        {
                            Workbook = new HSSFWorkbook(fs);
                        }
                        else if (FileExtension == ".xlsx")
                        {
                            Workbook = new XSSFWorkbook(fs);
                        }
                    }
                    return Workbook != null;
                }
                else
                {
                    return Workbook != null;
                }
            }
            catch (Exception ex)
            {
                // Open and parse errors are logged, not thrown.
                DmErrorLogger.LogError(ex, "Failed to create workbook.");
                return false;
            }
        }

        private bool InitializeWorkbookForWrite()
        {
            if (string.IsNullOrEmpty(FullPath)) return false;

            try
            {
                // Nothing touches disk here; the file is created only by Save.
                if (FileExtension == ".xls")
                {
                    Workbook = new HSSFWorkbook();
                }
                else if (FileExtension == ".xlsx")
                {
                    Workbook = new XSSFWorkbook();
                }

                return Workbook != null;
            }
            catch (Exception ex)
            {
                DmErrorLogger.LogError(ex, "Failed to create workbook.");
                return false;
            }
        }

        protected virtual void Dispose(bool disposing)
        {
            if (!disposed)
            {
                if (disposing)
                {
                    if (Workbook != null)
                    {
                        Workbook.Close();
                        Workbook = null;
                    }
                }

                disposed = true;
            }
        }

        /// <summary>
        /// The finalizer passes false, so the managed Workbook is not touched during finalization.
        /// </summary>
        ~DMExcelManager()
        {
            Dispose(false);
        }

        public void Dispose()
        {
            Dispose(true);
            GC.SuppressFinalize(this);
        }
    }
}
