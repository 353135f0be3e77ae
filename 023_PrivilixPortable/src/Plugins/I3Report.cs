/*
 * Builds printed reports for a tree of device folders in one of four kinds chosen by type: current
 * alarm levels, measurement dates, repair dates or remaining resource. Write first defines the
 * columns of three DataTables, one per channel kind and indexed by Ch. It then collects the
 * enclosing company, substation, group and equipment names and walks the folders. Equipment
 * folders load thresholds and repair dates from their attributes, and point folders have each
 * channel scored by AddAndCheckPoint and folded in by AddPoint. After an equipment's points,
 * SaveEquipment writes one summary row. Alarm reports add rows per channel table, the other kinds
 * only to table 0, and non-alarm reports also save a fitted model back into each point folder.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Linq;
using System.Threading;
using System.Windows;
using System.Windows.Media;

namespace Privilix.Portable.Plugins
{
  using JalvaRel.Data.I3;
  using JalvaRel.Reporting;
  using JalvaRel.Server.Diagnostic.Tools;
  using netExtensionLib.Xml;
  
  /// <summary>
  /// Report state handed to the provider: it carries the selected device folder and always reports
  /// having content, the current time and no dynamic content.
  /// </summary>
  public class I3Report : IReport
  {
    /// <summary>
    /// Starting folder of the report; Write dereferences it, so it has to be set before a report is
    /// written.
    /// </summary>
    public DataModel.DeviceFolder folder { get; set; }

    public I3Report() { }

    public bool HasContent
    {
      get
      {
        return true;
      }
    }

    public DateTime Time
    {
      get
      {
        return DateTime.Now;
      }
    }

    /// <summary>
    /// Walks from folder up through its parents and returns the name of the nearest folder whose
    /// attributes hold key, or an empty string when none does or folder is null.
    /// </summary>
    public string GetPath(string key)
    {
      for (DataModel.DeviceFolder f = folder; f != null; f = f.ParentFolder)
      {
        if (f.Attributes.ContainsKey(key))
        {
          return f.Name;
        }
      }
      return "";
    }

    public bool IsDynamic
    {
      get
      {
        return false;
      }
    }
  }


  /// <summary>
  /// Keeps per-report state in fields: the current equipment's threshold levels and repair dates,
  /// the running names used for row labels, aggregates over that equipment's points and three
  /// result tables. The tables are created with the instance, and AddHeader adds columns to them on
  /// every Write.
  /// </summary>
  public class I3ReportProvider : IReportProvider
  {
    /// <summary>
    /// Channel kinds; the numeric value is the index into table and the name forms the attribute
    /// key, e.g. TEV gives table[1] and key ModelTEV.
    /// </summary>
    private enum Ch
    {
      ACO,
      TEV,
      RFCT
    }

    /// <summary>
    /// Sample that raised a point's level the highest, with the thresholds it was compared against;
    /// Header supplies the row date in alarm reports.
    /// </summary>
    private struct MaxValue
    {
      public stParameters Header;
      public double Warning;
      public double Alarm;
      public double Value;
    }

    /// <summary>
    /// Threshold levels of the current equipment, read by AddEquipment and turned into values by
    /// GetThreshold; 0 yields a threshold of 0.
    /// </summary>
    private int Warning;
    private int Alarm;
    /// <summary>
    /// Resource-report aggregates for the current equipment: value and thresholds of the channel
    /// with the lowest Percent.
    /// </summary>
    private double LastValue;
    private double LastWarning;
    private double LastAlarm;

    /// <summary>
    /// Indexed by the level returned from AddAndCheckPoint: 0 normal, 1 warning, 2 alarm.
    /// </summary>
    private string[] Alarm_State = new string[] { 
      JalvaRel.Server.Diagnostic.Tools.Properties.Resources.NormState, 
      JalvaRel.Server.Diagnostic.Tools.Properties.Resources.WarningState, 
      JalvaRel.Server.Diagnostic.Tools.Properties.Resources.AlarmState 
    };

    /// <summary>
    /// Names of the enclosing folders of each type, set by AddNames and AddItems and used for row
    /// labels and the factory line.
    /// </summary>
    private string CompanyName = "";
    private string SubstationName = "";
    private string GroupName = "";
    private string EquipmentName = "";
    private int MRZ = 365;
    /// <summary>
    /// Repair-report aggregates: earliest DataFR after ResourceCalc.StartTime over the equipment's
    /// channels and the AR that came with it; the MaxValue start lets the first real date win.
    /// </summary>
    private DateTime DataFR = DateTime.MaxValue;
    private DateTime DataAR = DateTime.MinValue;
    /// <summary>
    /// Lowest resource percentage seen for the current equipment; starting at 100 lets any lower
    /// channel replace it.
    /// </summary>
    private double Percent = 100;
    /// <summary>
    /// Repair dates of the current equipment; measurements at or before the latest one are ignored.
    /// </summary>
    private List<DateTime> RepairDate = new List<DateTime>();
    /// <summary>
    /// Measure-report aggregates: earliest DataZam after ResourceCalc.StartTime and the LAST value
    /// of the same model.
    /// </summary>
    private DateTime MinDataZam = DateTime.MaxValue;
    private DateTime PrevDataZam = DateTime.MinValue;
    private DataTable[] table = new DataTable[3] { new DataTable(), new DataTable(), new DataTable() };

    /// <summary>
    /// Returns a report whose folder is still null; the caller has to assign it before Write.
    /// </summary>
    public IReport LoadReport(ReportDescriprion description)
    {
      return new I3Report();
    }

    /// <summary>
    /// Selects which of the four report kinds AddHeader, AddPoint, SaveEquipment and Write build.
    /// </summary>
    public I3.I3ReportWindow.ReportType type { get; set; }

    public bool CanCreateReportOnDate
    {
      get
      {
        return false;
      }
    }

    /// <summary>
    /// Returns the FOLDERTYPE code of a folder, or an empty string when the folder, its attributes
    /// or the key is missing, so callers can switch on it without null checks.
    /// </summary>
    private string GetAttribute(DataModel.DeviceFolder folder)
    {
      if (folder != null && folder.Attributes != null && folder.Attributes.ContainsKey("FOLDERTYPE"))
      {
        return folder.Attributes.Get("FOLDERTYPE");
      }
      return "";
    }

    /// <summary>
    /// Scans every row from last to first and returns an empty string if column index already holds
    /// current, else current itself; an empty current comes back empty either way.
    /// </summary>
    private string FindPrevRow(DataTable table, int index, string current)
    {
      if (table.Rows.Count > 0)
      {
        for (int n = table.Rows.Count; n > 0; n--)
        {
          string s = table.Rows[n - 1].ItemArray[index].ToString();
          if ((s != "") && (s == current))
          {
            return "";
          }
        }
      }
 
      return current;
    }

    /// <summary>
    /// Blanks names already printed so repeated group and equipment cells stay empty. Equipment is
    /// checked only once the group matched: with a row (G1, E1), current names G1/E1 both come back
    /// empty, while G2/E1 keeps both.
    /// </summary>
    private void FindRowName(DataTable table, out string groupName, out string equipmentName)
    {
      groupName = GroupName;
      equipmentName = EquipmentName;
      if (FindPrevRow(table, 0, groupName) == "")
      {
        groupName = "";
        if (FindPrevRow(table, 1, equipmentName) == "")
        {
          equipmentName = "";
        }
      }
    }

    /// <summary>
    /// Maps a resource percentage to a verdict: below 30 insufficient, below 85 sufficient,
    /// otherwise good; e.g. 50 gives sufficient.
    /// </summary>
    private string GetResourceStateString(double P)
    {
      if (P < 30)
      {
        return Properties.Resources.Insufficient;
      }
      if (P < 85)
      {
        return Properties.Resources.Sufficient;
      }
      return Properties.Resources.Good;
    }

    /// <summary>
    /// Turns a 1-based threshold level into a value from I3Browser.Thresholds: the level is capped
    /// at Length / 3, levels below 1 give 0, acoustic reads column 2 and the other channels column
    /// 1.
    /// </summary>
    private int GetThreshold(int index, Ch ch)
    {
      if (index > I3Browser.Thresholds.Length / 3)
      {
        index = I3Browser.Thresholds.Length / 3;
      }
      if (index < 1)
      {
        return 0;
      }
      if (ch == Ch.ACO)
      {
        return I3Browser.Thresholds[index - 1, 2];
      }
      return I3Browser.Thresholds[index - 1, 1];
    }

    /// <summary>
    /// Scans the point's measurements after the last repair for one channel kind and returns the
    /// highest level reached: 0 normal, 1 above warning, 2 above alarm. Each measurement yields up
    /// to two values from header.E, each kept only if its channel mode maps to ch; RMS units get a
    /// fixed offset for TEV and acoustic. In non-alarm reports every kept value becomes a
    /// ResourceItem, the model is prepared from them and stored in the folder's Model attribute.
    /// </summary>
    private int AddAndCheckPoint(DataModel.DeviceFolder folder, Ch ch, out ResourceItemParam param, out List<ResourceItem> items, out MaxValue maxValue)
    {
      int res = 0;
      param = new ResourceItemParam();
      items = new List<ResourceItem>();
      maxValue = new MaxValue();

      if (type != I3.I3ReportWindow.ReportType.Alarm)
      {
        if (folder.Attributes != null)
        {
          string Res = folder.Attributes.Get("Model" + ch.ToString());
          if (Res != null)
          {
            param = Res.StringDeserializeAs<ResourceItemParam>();
          }
        }
      }
      float P;
      // Thresholds are the same for every sample of this point; e.g. warning 40 and alarm 60 give
      // level 1 for P = 55 and level 2 for P = 61.
      float warning = GetThreshold(Warning, ch);
      float alarm = GetThreshold(Alarm, ch);
      param = new ResourceItemParam();
      param.LastWarning = warning;
      param.LastAlarm = alarm;
      // Without recorded repairs the cut-off is ResourceCalc.StartTime.
      DateTime dt = RepairDate.Count > 0 ? RepairDate.Max() : ResourceCalc.StartTime;
      foreach (DataModel.MeasureInfo mi in folder.Measures)
      {
        if (mi.Time <= dt) continue; // Не добавляем если была ремонта
        if ((type != I3.I3ReportWindow.ReportType.Alarm) && (mi.Time <= param.LAST)) continue; // Последняя замерка модели
        DataModel.DeviceMeasurement measurement = DataModel.DeviceMeasurement.Load(mi);
        if (measurement == null) continue;
        stParameters header = I3Browser.GetHeader(measurement);
        if (header == null) continue;
        // Indexes 0 and 1 select the two channels of a measurement; ModeToChannel decides which
        // kind each one is.
        for (int i = 0; i < 2; i++)
        {
          P = header.E[i];
          ChannelModeType channelType = I3Browser.ModeToChannel((i > 0), header.setup.channelMode);
          if (I3Browser.IsTEV(channelType)) // TEV
          {
            if (ch != Ch.TEV) continue;
            if (header.setup.unitMode == UnitModeType.RMS)
            {
              P += (float)46.9897; //Коэффициент для gdBmVrms (dBμV)
            }
          }
          else if (I3Browser.IsAcoustic(channelType)) // Acoustic
          {
            if (ch != Ch.ACO) continue;
            if (header.setup.unitMode == UnitModeType.RMS)
            {
              P += (float)106.98;
            }
          }
          else if (I3Browser.IsRFCT(channelType)) // RFCT
          {
            if (ch != Ch.RFCT) continue;
          }
          else continue;

          int count = 0;
          if (P > alarm)
          {
            count = 2;
          }
          else if (P > warning)
          {
            count = 1;
          }
          // The strict comparison keeps the first sample that reached the highest level, so Header
          // and the date in alarm rows come from it.
          if (count > res)
          {
            maxValue.Header = header;
            maxValue.Warning = warning;
            maxValue.Alarm = alarm;
            maxValue.Value = P;
            res = count;
          }
          // Value and thresholds are overwritten by every kept sample here, so outside alarm
          // reports Value ends as the last sample while Header still belongs to the one that
          // raised the level.
          if (type != I3.I3ReportWindow.ReportType.Alarm)
          {
            items.Add(new ResourceItem() {value = P, savetime = mi.Time });
            maxValue.Warning = warning;
            maxValue.Alarm = alarm;
            maxValue.Value = P;
          }
        }
      }
      if (type != I3.I3ReportWindow.ReportType.Alarm)
      {
        // prepareModel receives the alarm threshold; afterwards LastValue is raised to the largest
        // sample if the model holds less.
        if (items.Count > 0)
        {
          double max = items.Max(s => s.value);
          ResourceCalc.prepareModel(ref param, items, alarm);
          if (max > param.LastValue)
          {
            param.LastValue = max;
          }
        }
        // The attribute is added when absent or when the folder has no attributes yet, otherwise
        // overwritten, and the folder is then saved, so building a non-alarm report changes stored
        // data.
        string key = "Model" + ch.ToString();
        string Value = param.StringSerializeAs<ResourceItemParam>();
        if (folder.Attributes == null)
        {
          folder.AddAttribute(key, Value);
        }
        else if (folder.Attributes.ContainsKey(key))
        {
          folder.Attributes.Set(key, Value);
        }
        else
        {
          folder.AddAttribute(key, Value);
        }
        folder.SaveAttributes();
      }
      return res;
    }

    /// <summary>
    /// Scores one channel of a point and folds the result into the report: alarm reports add a row
    /// to the channel's table, while the other kinds only update the equipment aggregates that
    /// SaveEquipment writes later. Returns the level from AddAndCheckPoint.
    /// </summary>
    private int AddPoint(JalvaRel.Server.Diagnostic.Tools.IExportDocument doc, DataModel.DeviceFolder folder, Ch ch)
    {
      ResourceItemParam param;
      List<ResourceItem> items;
      MaxValue Max;
      int iTable = (int)ch;
      DataTable T = table[iTable];
      int res = AddAndCheckPoint(folder, ch, out param, out items, out Max);
      string groupName, equipmentName;
      // Row labels are checked against the channel's own table, so each channel table shows a
      // group and an equipment name only once.
      FindRowName(T, out groupName, out equipmentName);

      switch (type)
      {
        case I3.I3ReportWindow.ReportType.Alarm:
          // Only warning or alarm levels get a row, which also guarantees that Max.Header was set;
          // the header year is stored as an offset from 2000.
          if (res > 0)
          {
            T.Rows.Add(new object[] {
              groupName,
              equipmentName,
              folder.Name,
              Max.Value.ToString("F0"),
              Max.Warning.ToString() + "/" + Max.Alarm.ToString(),
              Alarm_State[res],
              new DateTime(Max.Header.Year + 2000, Max.Header.Month, Max.Header.Day).ToShortDateString()
            });
          }
          break;
        case I3.I3ReportWindow.ReportType.Measure:
          // Keeps the earliest model date after ResourceCalc.StartTime across all channels and
          // points of the equipment.
          if (param.DataZam > ResourceCalc.StartTime && param.DataZam < MinDataZam)
          {
            MinDataZam = param.DataZam;
            PrevDataZam = param.LAST;
          }
          break;
        case I3.I3ReportWindow.ReportType.Repair:
          if (param.DataFR > ResourceCalc.StartTime && param.DataFR < DataFR)
          {
            DataFR = param.DataFR;
            DataAR = param.AR;
          }
          break;
        case I3.I3ReportWindow.ReportType.Resource:
          // Channels without new samples are ignored; the lowest percentage wins together with its
          // value and thresholds.
          if (items.Count > 0 && param.P < Percent)
          {
            Percent = param.P;
            LastValue = param.LastValue;
            LastWarning = Max.Warning;
            LastAlarm = Max.Alarm;
          }
          break;
      }

      return res;
    }

    /// <summary>
    /// Prepares per-equipment state from the folder's Warning, Alarm, MRZ and Date attributes and
    /// resets all aggregates. A missing attribute keeps its default (0, 0, 365, no repair dates); a
    /// present but unparsable number becomes 0, because TryParse sets its output on failure.
    /// Attributes is read without a null check.
    /// </summary>
    private void AddEquipment(JalvaRel.Server.Diagnostic.Tools.IExportDocument doc, DataModel.DeviceFolder folder)
    {
      int tempWarning = 0;
      int tempAlarm = 0;
      int tempMRZ = 365;
      RepairDate.Clear();

      string _warning = folder.Attributes.Get("Warning");
      string _alarm = folder.Attributes.Get("Alarm");
      string _mrz = folder.Attributes.Get("MRZ");
      string _date = folder.Attributes.Get("Date");
      if (_warning != null)
      {
        int.TryParse(_warning, out tempWarning);
      }
      if (_alarm != null)
      {
        int.TryParse(_alarm, out tempAlarm);
      }
      if (_mrz != null)
      {
        int.TryParse(_mrz, out tempMRZ);
      }
      if (_date != null)
      {
        RepairDate = _date.StringDeserializeAs<List<DateTime>>();
      }
      Warning = tempWarning;
      Alarm = tempAlarm;
      MRZ = tempMRZ;
      MinDataZam = DateTime.MaxValue;
      PrevDataZam = DateTime.MinValue;
      DataFR = DateTime.MaxValue;
      DataAR = DateTime.MinValue;
      Percent = 100;
      LastValue = 0;
      LastWarning = 0;
      LastAlarm = 0;
    }

    /// <summary>
    /// Writes one summary row for the equipment into table[0], whichever channel the aggregates
    /// came from; alarm reports add nothing here. If no channel updated an aggregate, its start
    /// value is printed, e.g. 100% with the good verdict in resource reports, or DateTime.MaxValue
    /// as the next measurement date.
    /// </summary>
    private void SaveEquipment()
    {
      string groupName, equipmentName;
      FindRowName(table[0], out groupName, out equipmentName);
      switch (type)
      {
        case I3.I3ReportWindow.ReportType.Alarm:
          break;
        case I3.I3ReportWindow.ReportType.Measure:
          table[0].Rows.Add(new object[] {
            groupName,
            equipmentName,
            PrevDataZam.ToShortDateString(),
            MinDataZam.ToShortDateString()
          });
          break;
        case I3.I3ReportWindow.ReportType.Repair:
          table[0].Rows.Add(new object[] {
            groupName,
            equipmentName,
            DataAR.ToShortDateString(),
            DataFR.ToShortDateString()
          });
          break;
        case I3.I3ReportWindow.ReportType.Resource:
          table[0].Rows.Add(new object[] {
            groupName,
            equipmentName,
            LastValue.ToString("F0"),
            LastWarning.ToString() + "/" + LastAlarm.ToString(),
            GetResourceStateString(Percent),
            Math.Round(Percent) + "%"
          });
          break;
      }
    }

    /// <summary>
    /// Depth-first walk below a folder: the FOLDERTYPE code decides whether the folder sets a
    /// running name, starts a new equipment or is a point whose three channels are scored, and then
    /// its children are visited in order.
    /// </summary>
    private void AddItems(IExportDocument doc, DataModel.DeviceFolder folder)
    {
      string s = GetAttribute(folder);
      switch (s)
      {
        case "1":
          CompanyName = folder.Name;
          break;
        case "2":
          SubstationName = folder.Name;
          break;
        case "5":
          GroupName = folder.Name;
          break;
        case "3":
          EquipmentName = folder.Name;
          AddEquipment(doc, folder);
          break;
        case "4":
          AddPoint(doc, folder, Ch.ACO);
          AddPoint(doc, folder, Ch.TEV);
          AddPoint(doc, folder, Ch.RFCT);
          break;
      }
      bool hasChildren = false;
      foreach (DataModel.DeviceFolder subFolder in folder.Children)
      {
        AddItems(doc, subFolder);
        hasChildren = true;
      }
      // SaveEquipment runs once after all children of an equipment folder, so an equipment with
      // several points gets a single row built from the aggregates over all of them.
      if (hasChildren && GetAttribute(folder) == "3") // Техническое средство
      {
        SaveEquipment();
      }
    }

    /// <summary>
    /// Walks from the start folder up to the root and records the name for each folder type it
    /// meets, so rows and the factory line get the enclosing names even when the report starts deep
    /// in the tree; a higher folder of the same type overwrites a nearer one.
    /// </summary>
    private void AddNames(IExportDocument doc, DataModel.DeviceFolder folder)
    {
      for (; folder != null; folder = folder.ParentFolder)
      {
        string s = GetAttribute(folder);
        switch (s)
        {
          case "1":
            CompanyName = folder.Name;
            break;
          case "2":
            SubstationName = folder.Name;
            break;
          case "5":
            GroupName = folder.Name;
            break;
          case "3":
            EquipmentName = folder.Name;
            break;
        }
      }
    }

    /// <summary>
    /// Writes the title paragraphs and adds the columns of all three tables. The column order for
    /// each report kind has to match the object arrays added in AddPoint and SaveEquipment: 7
    /// values for alarm, 4 for measure and repair, 6 for resource.
    /// </summary>
    private void AddHeader(IExportDocument doc)
    {
      doc.AddParagraph(string.Empty, 14, Brushes.Black, FontWeights.Normal, TextAlignment.Justify);
      string s = "";
      switch (type)
      {
      case I3.I3ReportWindow.ReportType.Alarm:
        s = Properties.Resources.I3CurrentStateReport;
        break;
      case I3.I3ReportWindow.ReportType.Measure:
        s = Properties.Resources.I3MeasureReport;
        break;
      case I3.I3ReportWindow.ReportType.Repair:
        s = Properties.Resources.I3RepairReport;
        break;
      case I3.I3ReportWindow.ReportType.Resource:
        s = Properties.Resources.I3ResourceReport;
        break;
      }
      doc.AddParagraph(s, 14, Brushes.Black, FontWeights.Bold, TextAlignment.Center);
      doc.AddParagraph(Properties.Resources.I3CurrentStateReport2, 14, Brushes.Black, FontWeights.Bold, TextAlignment.Center);
      doc.AddParagraph(string.Empty, 14, Brushes.Black, FontWeights.Normal, TextAlignment.Justify);
      // Each table's value column carries the unit from I3Browser.GetUnit for its channel mode.
      for (int iTable = 0; iTable < 3; iTable++)
      {
        s = "";
        switch (iTable)
        {
          case 0:
            s = I3Browser.GetUnit(ChannelModeType.GUV, UnitModeType.Enum);
            break;
          case 1:
            s = I3Browser.GetUnit(ChannelModeType.UP, UnitModeType.Enum);
            break;
          case 2:
            s = I3Browser.GetUnit(ChannelModeType.RFCT, UnitModeType.Enum);
            break;
        }
        table[iTable].Columns.Add(new DataColumnExt(Properties.Resources.Workshop, 1) { Alignment = TextAlignmentEd.Left });
        table[iTable].Columns.Add(new DataColumnExt(Properties.Resources.Aggregate, 1.1) { Alignment = TextAlignmentEd.Left });
        switch (type)
        {
        case I3.I3ReportWindow.ReportType.Alarm:
          table[iTable].Columns.Add(new DataColumnExt(Properties.Resources.I3Point, 1) { Alignment = TextAlignmentEd.Left });
          table[iTable].Columns.Add(new DataColumnExt(Properties.Resources.I3Value + ", " + s, 0.9));
          table[iTable].Columns.Add(new DataColumnExt(Properties.Resources.I3Threshold, 0.8));
          table[iTable].Columns.Add(new DataColumnExt(Properties.Resources.I3Diagnosis, 1.2));
          table[iTable].Columns.Add(new DataColumnExt(Properties.Resources.I3DateTime, 1));
          break;
        case I3.I3ReportWindow.ReportType.Measure:
          table[iTable].Columns.Add(new DataColumnExt(Properties.Resources.I3LastMeasure, 0.7));
          table[iTable].Columns.Add(new DataColumnExt(Properties.Resources.I3NextMeasure, 0.7));
          break;
        case I3.I3ReportWindow.ReportType.Repair:
          table[iTable].Columns.Add(new DataColumnExt(Properties.Resources.I3LastRepair, 0.7));
          table[iTable].Columns.Add(new DataColumnExt(Properties.Resources.I3NextRepair, 0.7));
          break;
        case I3.I3ReportWindow.ReportType.Resource:
          table[iTable].Columns.Add(new DataColumnExt(Properties.Resources.I3Value + ", " + s, 1));
          table[iTable].Columns.Add(new DataColumnExt(JalvaRel.Server.Diagnostic.Tools.Properties.Resources.AlarmReport_T_Threshold, 0.8));
          table[iTable].Columns.Add(new DataColumnExt(Properties.Resources.I3Diagnosis, 1));
          table[iTable].Columns.Add(new DataColumnExt(Properties.Resources.I3Resource, 1));
          break;
        }
      }
    }

    /// <summary>
    /// Signature line followed by the current local time.
    /// </summary>
    private void AddFooter(IExportDocument doc)
    {
      doc.AddParagraph(string.Empty, 14, Brushes.Black, FontWeights.Normal, TextAlignment.Justify);
      doc.AddParagraph("_____________________________   " + DateTime.Now.ToString(), 12, Brushes.Black, FontWeights.Normal, TextAlignment.Right);
    }

    // методы IReportProvider
    public void Write(JalvaRel.Server.Diagnostic.Tools.IExportDocument doc, JalvaRel.Reporting.IReport state, JalvaRel.CommonObjects.GeoObject root, JalvaRel.CommonObjects.GeoObject obj, JalvaRel.Server.Diagnostic.Tools.ReportDescriprion description)
    {
      // Any state that is not an I3Report is ignored. Rows need existing columns, so AddHeader
      // runs first, and AddNames then fills in the names from the start folder's ancestors.
      I3Report report = state as I3Report;
      if (report != null)
      {
        AddHeader(doc);
        AddNames(doc, report.folder);
        // A single point is handled like an equipment with only that point: the parent's
        // thresholds and repair dates are loaded, the three channels scored and one summary row
        // saved.
        if (GetAttribute(report.folder) == "4") // Измерительная точка
        {
          AddEquipment(doc, report.folder.ParentFolder);
          AddPoint(doc, report.folder, Ch.ACO);
          AddPoint(doc, report.folder, Ch.TEV);
          AddPoint(doc, report.folder, Ch.RFCT);
          SaveEquipment();
        }
        else
        {
          // Any other folder is walked recursively.
          AddItems(doc, report.folder);
        }
        doc.AddBreakingParagraph(Properties.Resources.Factory + ":\t" + this.CompanyName + "\\" + this.SubstationName, 12, Brushes.Black, FontWeights.Normal, TextAlignment.Left);
        doc.AddBreakingParagraph(string.Empty, 12, Brushes.Black, FontWeights.Normal, TextAlignment.Left);
        // Alarm reports print each non-empty channel table under its own heading; the other kinds
        // print the tables plainly, and only table 0 gets rows for them. The no-alarms text
        // appears when every table is empty.
        bool empty = true;
				for (int iTable = 0; iTable < 3; iTable++)
        {
          if (table[iTable].Rows.Count > 0)
          {
            if (type == I3.I3ReportWindow.ReportType.Alarm)
            {
              string s = "";
              switch (iTable)
              {
                case 0:
                  s = Properties.Resources.I3AlarmACOReportHeader;
                  break;
                case 1:
                  s = Properties.Resources.I3AlarmTEVReportHeader;
                  break;
                case 2:
                  s = Properties.Resources.I3AlarmRFCTReportHeader;
                  break;
              }
              doc.AddBreakingParagraph(s, 12, Brushes.Black, FontWeights.Bold, TextAlignment.Center);
              doc.AddBreakingParagraph(string.Empty, 8, Brushes.Black, FontWeights.Normal, TextAlignment.Center);
              doc.AddDataTable(table[iTable], true);
              doc.AddBreakingParagraph(string.Empty, 12, Brushes.Black, FontWeights.Normal, TextAlignment.Left);
            }
            else
            {
              doc.AddDataTable(table[iTable], true);
            }
            empty = false;
          }
        }
        if (empty)
        {
          doc.AddParagraph(JalvaRel.Server.Diagnostic.Tools.Properties.Resources.AlarmReport_NoAlarms, 12, Brushes.Black, FontWeights.Normal, TextAlignment.Justify);
        }
        AddFooter(doc);
      }
    }

    /// <summary>
    /// Taken from the thread that constructs the provider.
    /// </summary>
    public System.Globalization.CultureInfo CurrentUiCulture { get; set; } = Thread.CurrentThread.CurrentUICulture;
  }
}
