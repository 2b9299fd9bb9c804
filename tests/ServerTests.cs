using System;
using System.IO;
using System.Linq;
using System.Net.NetworkInformation;
using EMail;
using Xunit;

// These run through stubs/run, against the mail server stand-in, and read the mailboxes it delivers to.
public class ServerTests
{
    static string[] Mailbox(string address)
    {
        string dir = Path.Combine(Environment.GetEnvironmentVariable("MAIL_OUTBOX"), address);
        // A recipient that got nothing has no folder yet, so an empty array comes back instead of
        // an exception.
        return Directory.Exists(dir) ? Directory.GetFiles(dir).Select(File.ReadAllText).ToArray() : new string[0];
    }

    static bool Send(SendEmail mail, string to, string cc, string bcc, string message)
    {
        bool showMsg = true, retry = false;
        string status = "", error = "";
        bool sent = mail.SendMail(to, cc, bcc, "Subject", message, ref showMsg, ref retry, ref status, ref error);
        // Checked even when sending succeeds, so a success with a stored error still fails the
        // test.
        Assert.Equal("", error);
        return sent;
    }

    [Fact]
    public void SendMailReachesToCcAndBccWithSignatureAndGreenGoGreen()
    {
        var mail = new SendEmail();
        mail.SetMailSettings("erp@example.com", "pw", "localhost:587ÊFalse", "Regards, ERP");
        Assert.True(Send(mail, "to1@example.com", "cc1@example.com", "bcc1@example.com", "Hello\nGo Green!!"));
        Assert.Contains("Regards, ERP", Mailbox("to1@example.com").Single());
        Assert.Contains("<b style='color:green;'>Go Green!!</b>", Mailbox("cc1@example.com").Single());
        Assert.Single(Mailbox("bcc1@example.com"));
    }

    [Fact]
    public void ServerWithoutPortIsReachedThroughTheRetries()
    {
        var mail = new SendEmail();
        mail.SetMailSettings("erp@example.com", "pw", "localhost", "");
        Assert.True(Send(mail, "to2@example.com", "", "", "Hello"));
        Assert.Single(Mailbox("to2@example.com"));
    }

    [Fact]
    public void ComSendMailAttachesTheFilesOfItsList()
    {
        File.WriteAllText("a.txt", "first");
        File.WriteAllText("b.txt", "second");
        string error = "";
        bool okCancel = false;
        ISandEmail mail = new SendEmail();
        // COM-style overload: attachments arrive as one semicolon-separated string of paths.
        Assert.True(mail.SendMail("erp@example.com", "pw", "localhost", "to3@example.com", "", "", "Files", "Hello", "a.txt;b.txt", true, ref error, ref okCancel, "Regards"));
        string eml = Mailbox("to3@example.com").Single();
        Assert.Contains("a.txt", eml);
        Assert.Contains("b.txt", eml);
        Assert.Contains("Regards", eml);
        // An empty subject, body and list on the same object must not reuse the earlier Hello.
        Assert.True(mail.SendMail("erp@example.com", "pw", "localhost", "to3b@example.com", "", "", "", "", "", true, ref error, ref okCancel, ""));
        Assert.DoesNotContain("Hello", Mailbox("to3b@example.com").Single());
    }

    [Fact]
    public void AddAttachmentGoesWithTheNextMailUntilCleared()
    {
        File.WriteAllText("c.txt", "third");
        var mail = new SendEmail();
        mail.SetMailSettings("erp@example.com", "pw", "localhost:587ÊTrue", "");
        mail.AddAttachment("c.txt");
        Assert.True(Send(mail, "to4@example.com", "", "", "With"));
        mail.ClearAttachment();
        Assert.True(Send(mail, "to4@example.com", "", "", "Without"));
        string[] box = Mailbox("to4@example.com");
        Assert.Equal(2, box.Length);
        // The body is followed by markup, so With< matches only the first mail and Without< only
        // the second.
        Assert.Contains("c.txt", box.Single(m => m.Contains("With<")));
        Assert.DoesNotContain("c.txt", box.Single(m => m.Contains("Without<")));
    }

    [Fact]
    public void SendDirectMailGoesThroughTheServiceRelay()
    {
        bool showMsg = true, retry = false;
        string status = "", error = "";
        Assert.True(new SendEmail().SendDirectMail("to5@example.com", "", "", "Direct", "Hello", ref showMsg, ref retry, ref status, ref error), error);
        // The relay's sender address shows the mail went out without any account set on this
        // object.
        Assert.Contains("clientmail@notifications.vendor.example", Mailbox("to5@example.com").Single());
    }

    [Fact]
    public void SendDirectMailApiRendersTheTemplateOrGivesTheServiceReason()
    {
        var mail = new SendEmail();
        Assert.Equal("", mail.SendDirectMailAPI("to6@example.com", "{'name':'Ann','number':'42'}", "invoice"));
        Assert.Contains("Dear Ann,</p><p>your invoice 42", Mailbox("to6@example.com").Single());
        // An apostrophe in the address and a non-ASCII name must survive the request encoding.
        Assert.Equal("", mail.SendDirectMailAPI("o'brien@example.com", "{'name':'Zoë','number':'43'}", "invoice"));
        Assert.Contains("Dear Zoë,", Mailbox("o'brien@example.com").Single());
        Assert.Equal("Template 'nope' not found", mail.SendDirectMailAPI("to6@example.com", "{}", "nope"));
    }

    [Fact]
    public void CheckInternetConnectionTellsWhetherANetworkIsUp()
    {
        Assert.Equal(NetworkInterface.GetIsNetworkAvailable(), ((ISandEmail)new SendEmail()).CheckInternetConnection());
    }
}
