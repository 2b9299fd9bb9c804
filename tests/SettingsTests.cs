/*
 * Checks where SendEmail takes its mail settings from and how it fails without usable ones. The
 * tests replace the static SystemClass.General.objSystemDef and write email.sys and ErrorLog.txt
 * in the executable folder, so test parallelization is turned off for the assembly.
 */
using System.IO;
using EMail;
using GeneralClass;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

public class SettingsTests
{
    static readonly string Dir = SystemClass.General.gblstrExecutableDir;

    [Fact]
    public void SettingsComeFromTheSystemDefinitionWithThePasswordDecrypted()
    {
        // MailPWD holds encrypted text that must decrypt to the password asserted below.
        SystemClass.General.objSystemDef = new SystemDef { MailID = "erp@example.com", MailPWD = "lOdX/UZRyDJz/sDeNp4Akr+nlwZt9D1o2NjYkwgo+OM=", MailServer = "mail.example.com:587ÊTrue" };
        var mail = new SendEmail();
        mail.SetMailSettings();
        Assert.Equal(new[] { "erp@example.com", "Secret#123", "mail.example.com:587ÊTrue" }, new[] { mail.MailFrom, mail.strPass, mail.strMailSer });
    }

    [Fact]
    public void SettingsComeFromEmailSysWhenTheSystemDefinitionHasNoMailID()
    {
        SystemClass.General.objSystemDef = new SystemDef();
        // An empty MailID makes SetMailSettings read email.sys line by line: address, password,
        // server.
        File.WriteAllLines(Path.Combine(Dir, "email.sys"), new[] { "sys@example.com", "pw", "smtp.example.com:25ÊFalse" });
        var mail = new SendEmail();
        mail.SetMailSettings();
        // Deleted before the assertion, so a failing check cannot leave the file for later tests.
        File.Delete(Path.Combine(Dir, "email.sys"));
        Assert.Equal(new[] { "sys@example.com", "pw", "smtp.example.com:25ÊFalse" }, new[] { mail.MailFrom, mail.strPass, mail.strMailSer });
    }

    [Fact]
    public void SendMailWithoutSettingsFailsWithTheMailServerMessage()
    {
        bool showMsg = true, retry = false;
        string status = "", error = "";
        Assert.False(new SendEmail().SendMail("to@example.com", "", "", "s", "m", ref showMsg, ref retry, ref status, ref error));
        Assert.Equal("Valid Mail Server Details Not Found : Please Provide In Options", error);
    }

    [Fact]
    public void SendMailFromNoAddressSucceedsWithStatusCAndOtherSetupErrorsFail()
    {
        var mail = new SendEmail();
        // An invalid sender address still reports success with status C, while port 0 makes the
        // second send fail.
        mail.SetMailSettings("not an address", "pw", "localhost:1ÊFalse", "");
        bool showMsg = true, retry = false;
        string status = "", error = "";
        Assert.True(mail.SendMail("to@example.com", "", "", "s", "m", ref showMsg, ref retry, ref status, ref error));
        Assert.Equal("C", status);
        mail.SetMailSettings("erp@example.com", "pw", "localhost:0ÊFalse", "");
        showMsg = false;
        Assert.False(mail.SendMail("to@example.com", "", "", "s", "m", ref showMsg, ref retry, ref status, ref error));
    }

    [Fact]
    public void ComSendMailWithoutServerLogsTheErrorWhenNotShown()
    {
        string log = Path.Combine(Dir, "ErrorLog.txt"), error = "";
        // File.Delete ignores a missing file; clearing it leaves only this test's entry in the
        // log.
        File.Delete(log);
        bool okCancel = false;
        ISandEmail mail = new SendEmail();
        // Empty host with showing turned off: the error string stays empty and the message goes to
        // the log under the source Send Mail.
        Assert.False(mail.SendMail("erp@example.com", "pw", "ÊTrue", "to@example.com", "", "", "s", "m", "", false, ref error, ref okCancel, ""));
        Assert.Equal("", error);
        Assert.Contains("Send Mail\tValid Mail Server Details Not Found", File.ReadAllText(log));
    }
}
