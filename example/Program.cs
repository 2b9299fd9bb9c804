// A caller of EMail.SendEmail: sends one mail with the settings of the email.sys beside it.
// Usage: Example.exe to subject message [file ...]
using System;
using EMail;

class Program
{
    static void Main(string[] args)
    {
        var mail = new SendEmail();
        mail.SetMailSettings();
        for (int i = 3; i < args.Length; i++)
            mail.AddAttachment(args[i]);
        bool showMsg = true, retry = false;
        string status = "", error = "";
        bool sent = mail.SendMail(args[0], "", "", args[1], args[2], ref showMsg, ref retry, ref status, ref error);
        Console.WriteLine("Sent: " + sent + ", Status: " + status + ", ErrorMessage: " + error);
    }
}
