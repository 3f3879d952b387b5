using System; using System.IO; using MqCenCore; using MqUtilsNET; using RecordImporter; using Xunit; using F = MqCenCore.ConfigurationItem.DtsFields;
namespace Tests {
public class Dump {
  [Fact] public void Run() {
    using (TestInstall inst = new TestInstall()) using (StandInApi api = new StandInApi()) {
      var s = inst.Open();
      File.Delete(MqEventLog.LogFile);
      var cfg = s.Projects.Get(1); var v = new FieldValueCollection(cfg); v.Add(F.Service_URL, api.URL, ""); v.Add(F.Configuration, "graph-token-1", ""); v.Add(F.Run_Now, 1, ""); cfg.Records.Update(new[]{416}, v);
      new AzureImporter(s).Sync();
      v = new FieldValueCollection(cfg); v.Add(F.Service_URL, api.URL, ""); v.Add(F.Username, "jamf-api", ""); v.Add(F.Password, "jamf-pass", ""); cfg.Records.Update(new[]{415}, v);
      new JAMFImporter(s).SyncAll();
      new ExcelImporter(s).ImportUsers("nonexist.xlsx");
      var v2 = new FieldValueCollection(cfg); v2.Add(F.Run_Now, 1, ""); cfg.Records.Update(new[]{413}, v2);
      new ExcelImporter(s).ImportUsers("nonexist.xlsx");
      File.Copy(MqEventLog.LogFile, "/tmp/issue4-dump.log", true);
    }
  }
}}
