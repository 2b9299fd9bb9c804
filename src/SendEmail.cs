/*
 * Sends email by SMTP or through a template web API, and is exposed to COM callers as a dual
 * interface. The SendMail overloads, AddAttachment and ClearAttachment all share the single
 * objMail message held by an instance: each send clears its recipients and overwrites the sender,
 * subject and body, and the second SendMail also drops earlier attachments. The parameterless
 * SendMail needs the sender, password and server set first, either by SetMailSettings() from
 * system settings or a file, or by the four-argument overload. SendDirectMail and
 * SendDirectMailAPI ignore those settings and use a fixed sender with the token in ApiToken.
 */
using System;
using System.IO;
using System.Text;
using System.Windows;
using System.Threading;
using System.Collections.Generic;
using System.Net;
using System.Net.Mail;
using System.Runtime.InteropServices;
using GeneralClass;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;


namespace EMail
{
    /// <summary>
    /// COM-visible class that late-bound callers create by its ProgId; AutoDual exposes every
    /// public member, not only the ISandEmail ones.
    /// </summary>
    [ClassInterface(ClassInterfaceType.AutoDual),
    Guid("4B72FC46-C543-4101-80DB-7777848d1357"),
    ComSourceInterfaces(typeof(ISandEmail)),
    ProgId("EMail.SendEmail"), ComVisible(true)]
    public class SendEmail : ISandEmail, IDisposable
    {
        /// <summary>
        /// One message reused across sends, so per-send fields must be reset before each send;
        /// Dispose releases it together with any attachments still added to it.
        /// </summary>
        MailMessage objMail = new MailMessage();
        public string strPass = "";
        public string strMailSer = "";
        /// <summary>
        /// Settings file read by SetMailSettings() when no mail ID is set in the system definition;
        /// it sits beside the executable.
        /// </summary>
        string strPath = SystemClass.General.gblstrExecutableDir + "\\email.sys";
        public string MailFrom = "";
        public string StrMailSign = "";
        /// <summary>
        /// Read once, when the type is first used; if the environment variable is unset, the fixed
        /// fallback string is sent as the credential instead.
        /// </summary>
        static readonly string ApiToken = Environment.GetEnvironmentVariable("ZEPTOMAIL_API_TOKEN") ?? "<ZEPTOMAIL_API_TOKEN>";
        public void Dispose()
        {
            objMail.Dispose();
        }
        /// <summary>
        /// Takes sender, password and server from the system definition when its MailID is
        /// non-empty, decrypting the stored password; otherwise reads them as the first three lines
        /// of the settings file, in that order, without decrypting. If neither source exists, the
        /// fields keep their previous values. StrMailSign is left as it was.
        /// </summary>
        public void SetMailSettings()
        {
            if (SystemClass.General.objSystemDef.MailID != "")
            {
                MailFrom = SystemClass.General.objSystemDef.MailID;

                strPass = SystemClass.General.Decrypt(SystemClass.General.objSystemDef.MailPWD);
                strMailSer = SystemClass.General.objSystemDef.MailServer;
            }
            else
            {
                if (File.Exists(strPath))
                {
                    TextReader tr = new StreamReader(strPath);
                    // A file with fewer than three lines makes ReadLine return null, and the
                    // ToString call then throws.
                    MailFrom = tr.ReadLine().ToString();
                    strPass = tr.ReadLine().ToString();
                    strMailSer = tr.ReadLine().ToString();
                    tr.Close();
                }
            }
        }
        /// <summary>
        /// Sets the same fields from the arguments, with no decryption, and also sets the signature
        /// that the parameterless SendMail appends.
        /// </summary>
        public void SetMailSettings(string MailFrom, string Password, string MailServer, string MailSign)
        {
            this.MailFrom = MailFrom;
            this.strPass = Password;
            this.strMailSer = MailServer;
            this.StrMailSign = MailSign;
        }
        /// <summary>
        /// Sends through the server stored in strMailSer, trying up to six SSL and port
        /// combinations before giving up. It returns false with ErrorMessage set when ShowMsg is
        /// true, or with ErrorMessage untouched when ShowMsg is false. An address in the wrong
        /// format counts as handled: it returns true with Status "C".
        /// </summary>
        public bool SendMail(string MailTo, string MailCC, string MailBCC, string Subject, string Message, ref bool ShowMsg, ref bool ShowRetryCancel, ref string Status, ref string ErrorMessage)
        {
            bool bolSuccess = true;

            // Rejects an empty sender, an empty server, or a server string that starts with the
            // separator, because then no host name comes before the SSL flag.
            if ((MailFrom == "") || (strMailSer == "" || (strMailSer != "" && strMailSer.IndexOf('Ê') == 0)))
            {
                ErrorMessage = SystemClass.GlobalError.GetMessage("MailServDtlNt");
                bolSuccess = false;
            }

            else
            {
                try
                {
                    bool bEnableSSL = true;
                    string strPortno = "";
                    string MailServerName = "";
                    string strMailSer = this.strMailSer; // a copy, so that the field keeps its SSL flag for the next send
                    // Text after the separator is parsed as a bool; for example "HOST:25ÊFalse"
                    // gives SSL off and leaves "HOST:25". Text that is not a bool throws and lands
                    // in the outer catch.
                    if (strMailSer.IndexOf('Ê') >= 0)
                    {
                        bEnableSSL = Convert.ToBoolean(strMailSer.Substring(strMailSer.IndexOf('Ê') + 1));
                        strMailSer = strMailSer.Substring(0, strMailSer.IndexOf('Ê'));
                    }

                    // "HOST:25" splits into host "HOST" and port "25"; with no colon, the client
                    // keeps its default port.
                    if (strMailSer.Contains(":"))
                    {
                        strPortno = strMailSer.Substring(strMailSer.IndexOf(':') + 1);
                        MailServerName = strMailSer.Substring(0, strMailSer.IndexOf(':'));
                    }
                    else
                    { MailServerName = strMailSer; }

                    MailAddress FromAddress = new MailAddress(MailFrom);
                    
                    SmtpClient objSmtpClient = new SmtpClient(MailServerName);


                    // Convert.ToInt16 accepts at most 32767, so a larger or non-numeric port
                    // throws and the send fails in the outer catch.
                    if (strPortno != "")
                    { objSmtpClient.Port = Convert.ToInt16(strPortno); }

                    // Clears what the previous send left on the shared message; attachments are
                    // not cleared here, so any added through AddAttachment go out with this mail.
                    objMail.To.Clear();
                    objMail.CC.Clear();
                    objMail.Bcc.Clear();
                    objMail.Body = "";

                    objMail.From = FromAddress;
                    // The MailAddressCollection.Add(string) method accepts several comma-separated
                    // addresses, so MailTo, MailCC and MailBCC may each hold a list.
                    objMail.To.Add(MailTo);

                    if (MailCC.Trim().Length != 0)
                        objMail.CC.Add(MailCC);

                    if (MailBCC.Trim().Length != 0)
                        objMail.Bcc.Add(MailBCC);

                    objMail.Subject = Subject;
                    if (Message.Trim().Length != 0)
                    {
                        // The signature is appended only to non-HTML text that does not already
                        // contain it.
                        if (Message.Contains("</html>"))
                        {
                            objMail.IsBodyHtml = true;
                        }
                        else if (Convert.ToString(StrMailSign).Length > 0)
                        {
                            if (!Message.Contains(StrMailSign))
                            {
                                Message = Message + "\n" + StrMailSign;
                            }
                        }
                        // Every non-empty message is sent as HTML, including plain text, which is
                        // wrapped and converted below.
                        objMail.IsBodyHtml = true;
                        // For example "Hi\nGo Green!!" becomes "<font size=2>Hi<br/><b
                        // style='color:green;'>Go Green!!</b></font>".
                        objMail.Body = "<font size=2>" + Message.Replace("Go Green!!", "<b style='color:green;'>Go Green!!</b>").Replace("\n", "<br/>") + "</font>";
                    }
                    NetworkCredential networkCredential = new NetworkCredential(MailFrom, this.strPass);
                    objSmtpClient.UseDefaultCredentials = false;
                    objSmtpClient.EnableSsl = bEnableSSL;
                    objSmtpClient.Credentials = networkCredential;
                    // The value is in milliseconds, so 1000000 allows about 16.7 minutes per
                    // attempt, and each fallback below waits up to that long again.
                    objSmtpClient.Timeout = 1000000;
                    // Attempts run in order: the configured SSL flag and port, then SSL on, then
                    // SSL off on the same port, then SSL on port 465, then SSL off on 587, and
                    // last SSL on 587. Only the last failure is reported.
                    try
                    {
						objSmtpClient.Send(objMail);
                    }
                    catch
					{
                        try
                        {
						    objSmtpClient.EnableSsl = true;
						    objSmtpClient.Send(objMail);
                        }
                        catch
						{
							try
							{
                                objSmtpClient.EnableSsl = false;
                                objSmtpClient.Send(objMail);
                            }
                            catch
                            {
                                // From here the configured port is replaced, so later attempts
                                // ignore the port given in the server string.
                                try
                                {
                                    objSmtpClient.EnableSsl = true;
                                    objSmtpClient.Port = 465;
                                    objSmtpClient.Send(objMail);
							    }
                                catch
                                {
                                    try
                                    {
										objSmtpClient.EnableSsl = false;
										objSmtpClient.Port = 587;
										objSmtpClient.Send(objMail);
                                    }
                                    catch
                                    {
                                        try
                                        {

                                            objSmtpClient.EnableSsl = true;
                                            objSmtpClient.Port = 587;
                                            objSmtpClient.Send(objMail);
                                        }
                                        catch (Exception ex)
                                        {
                                            // With ShowMsg false, the failure shows only in the
                                            // false return value.
                                            if (ShowMsg)
                                            {
                                                ShowRetryCancel = true;
                                                ErrorMessage = ex.Message + "\r\nInner Exception:" + (ex.InnerException != null ? ex.InnerException.ToString() : "");
                                            }
                                            bolSuccess = false;
                                        }
                                    }
								}
							}
						}
					}
                    // Skipped when an exception reaches the outer catch.
                    objSmtpClient.Dispose();
                }
                catch (Exception ex)
                {
                    bolSuccess = false;
                    // The MailAddress constructor throws this text for a malformed address. It is
                    // treated as success so that callers mark the item with Status "C" and do not
                    // retry it.
                    if (ex.Message.ToLower().Contains("string is not in the form required for an e-mail address"))
                    {
                        bolSuccess = true;
                        Status = "C";
                    }
                    else
                    if (ShowMsg)
                    {
                        ShowRetryCancel = true;
                        ErrorMessage = ex.Message + "\r\nInner Exception:" + (ex.InnerException != null ? ex.InnerException.ToString() : "");
                    }

                }
            }
            return bolSuccess;
        }
        /// <summary>
        /// Settings come from the arguments instead of the fields, and the port is fixed at 587
        /// with SSL on and then off. Failures either go into ErrorMessage and ShowOkCancel when
        /// ShowMsg is true, or go to the global error handler when it is false. Unlike the other
        /// overload, a malformed address is reported as a failure.
        /// </summary>
        public bool SendMail(string MailFrom, string Password, string MailServer, string MailTo, string MailCC, string MailBCC, string Subject, string Message, string AttachFileList, bool ShowMsg, ref string ErrorMessage, ref bool ShowOkCancel, string MailSign)
        {
            bool bolSuccess = true;

            // Same validity check as the other overload; GetMessage failing falls back to the
            // literal text.
            if ((MailFrom == "") || (MailServer == "" || (MailServer != "" && MailServer.IndexOf('Ê') == 0)))
            {
                if (ShowMsg)
                {
                    try
                    {
                        ErrorMessage = SystemClass.GlobalError.GetMessage("MailServDtlNt");
                    }
                    catch { ErrorMessage = "Valid Mail Server Details Not Found : Please Provide In Options"; }
                }
                else
                { SystemClass.GlobalError.ErrorHandling(100, null, false, "Valid Mail Server Details Not Found : Please Provide In Options", "Send Mail"); }

                bolSuccess = false;
            }

            else
            {
                try
                {
                    MailAddress FromAddress = new MailAddress(MailFrom);
                    SmtpClient objSmtpClient = new SmtpClient(MailServer, 587);

                    objMail.To.Clear();
                    objMail.CC.Clear();
                    objMail.Bcc.Clear();

                    // Disposes and drops earlier attachments, including those added through
                    // AddAttachment, so only AttachFileList is sent.
                    ClearAttachment();
                    objMail.Subject = "";
                    objMail.Body = "";
                    // Reset because the shared message may still be HTML from an earlier send;
                    // here only text containing "</html>" is sent as HTML, and plain text keeps
                    // its newlines.
                    objMail.IsBodyHtml = false;


                    objMail.From = FromAddress;
                    objMail.To.Add(MailTo);

                    if (MailCC.Trim().Length != 0)
                        objMail.CC.Add(MailCC);

                    if (MailBCC.Trim().Length != 0)
                        objMail.Bcc.Add(MailBCC);

                    if (Subject.Trim().Length != 0)
                        objMail.Subject = Subject;

                    if (Message.Trim().Length != 0)
                    {
                        if (Message.Contains("</html>"))
                        {
                            objMail.IsBodyHtml = true;
                        }
                        else
                        {
                            if(Convert.ToString(MailSign).Length > 0)
                            {
                                if (!Message.Contains(MailSign))
                                {
                                    Message = Message + "\n" + MailSign;
                                }
                            }
                        }

                        objMail.Body = Message;
                    }

                    // Entries are file paths separated by ';'. A trailing ';' yields an empty
                    // path, which the Attachment constructor rejects, so the whole send fails in
                    // the outer catch.
                    if (AttachFileList.Length > 0)
                    {
                        foreach (string sAttach in AttachFileList.Split(';'))
                        {
                            System.Net.Mail.Attachment Attach = new System.Net.Mail.Attachment(sAttach);
                            objMail.Attachments.Add(Attach);
                        }
                    }


                    NetworkCredential networkCredential = new NetworkCredential(MailFrom, Password);
                    objSmtpClient.UseDefaultCredentials = false;
                    objSmtpClient.EnableSsl = true;

                    objSmtpClient.Credentials = networkCredential;
                    objSmtpClient.Timeout = 1000000;
                    // Only two attempts: SSL on port 587, then SSL off on the same port.
                    try
                    {
                        objSmtpClient.Send(objMail);
                    }
                    catch
                    {
                        try
                        {
                            objSmtpClient.EnableSsl = false;
                            objSmtpClient.Send(objMail);
                        }
                        catch (Exception ex)
                        {
                            if (ShowMsg)
                            {
                                ShowOkCancel = true;
                                ErrorMessage = ex.Message + "\r\nInner Exception:" + (ex.InnerException != null ? ex.InnerException.ToString() : "");
                            }
                            else
                            { SystemClass.GlobalError.ErrorHandling(100, ex, false, ex.Message, "Send Mail"); }
                            bolSuccess = false;
                        }
                    }
                    objSmtpClient.Dispose();
                }
                catch (Exception ex)
                {
                    if (ShowMsg)
                    {
                        ShowOkCancel = true;
                        ErrorMessage = ex.Message + "\r\nInner Exception:" + (ex.InnerException != null ? ex.InnerException.ToString() : "");
                    }
                    else
                    { SystemClass.GlobalError.ErrorHandling(100, ex, false, ex.Message, "Send Mail"); }
                    bolSuccess = false;
                }
            }
            return bolSuccess;
        }
        /// <summary>
        /// Adds a file to the shared message; it stays there until ClearAttachment or the second
        /// SendMail removes it.
        /// </summary>
        public void AddAttachment(string strFile)
        {
            System.Net.Mail.Attachment objMailAttachment = new System.Net.Mail.Attachment(strFile);
            objMail.Attachments.Add(objMailAttachment);
        }

        /// <summary>
        /// Disposes each attachment before clearing so that its file stream is released; errors are
        /// logged, not thrown.
        /// </summary>
        public void ClearAttachment()
        {
            try
            {
                foreach (System.Net.Mail.Attachment att in objMail.Attachments)
                {
                    att.Dispose();
                }
                objMail.Attachments.Clear();
            }
            catch (Exception ex)
            { SystemClass.GlobalError.ErrorHandling(100, ex, false, ex.Message, "SendEmail_ClearAttachment"); }
        }

        public bool CheckInternetConnection()
        {
            return SystemClass.General.CheckInternetConnection();
        }
        /// <summary>
        /// Sends once, with no fallback, through a fixed notification sender using the API token as
        /// the SMTP password on port 587 with SSL. It reports results the same way as the
        /// parameterless SendMail, including Status "C" for a malformed address.
        /// </summary>
        public bool SendDirectMail(string MailTo, string MailCC, string MailBCC, string Subject, string Message, ref bool ShowMsg, ref bool ShowRetryCancel, ref string Status, ref string ErrorMessage)
        {
            bool bolSuccess = true;
            try
            {
                // The setting is process-wide, so every later connection made through
                // ServicePointManager in this process also uses TLS 1.2 only.
                ServicePointManager.SecurityProtocol = SecurityProtocolType.Tls12;
                // A local message that hides the shared field, so this send neither uses nor
                // changes the instance's recipients or attachments.
                MailMessage objMail = new MailMessage();
                MailAddress FromAddress = new MailAddress("clientmail@notifications.vendor.example", "ERP Notification Team");
                NetworkCredential networkCredential = new NetworkCredential("emailapikey", ApiToken);
                SmtpClient objSmtpClient = new SmtpClient("smtp.zeptomail.com");
                objSmtpClient.UseDefaultCredentials = false;
                objSmtpClient.EnableSsl = true;
                objSmtpClient.Credentials = networkCredential;
                objSmtpClient.Port = 587;
                objSmtpClient.DeliveryMethod = SmtpDeliveryMethod.Network;
                objSmtpClient.Timeout = 1000000;
                objMail.To.Clear();
                objMail.CC.Clear();
                objMail.Bcc.Clear();

                objMail.From = FromAddress;
                objMail.To.Add(MailTo);

                if (MailCC.Trim().Length != 0)
                    objMail.CC.Add(MailCC);

                if (MailBCC.Trim().Length != 0)
                    objMail.Bcc.Add(MailBCC);

                objMail.Subject = Subject;
                // No signature and no HTML wrapping here; the body is sent as given and marked
                // HTML only when it contains "</html>".
                if (Message.Trim().Length != 0)
                {
                    if (Message.Contains("</html>"))
                    {
                        objMail.IsBodyHtml = true;
                    }

                    objMail.Body = Message;
                }
                try
                {
                    objSmtpClient.Send(objMail);
                }
                catch (Exception ex)
                {
                    if (ShowMsg)
                    {
                        ShowRetryCancel = true;
                        ErrorMessage = ex.Message + "\r\nInner Exception:" + (ex.InnerException != null ? ex.InnerException.ToString() : "");
                    }
                    bolSuccess = false;
                }
                objSmtpClient.Dispose();
            }
            catch (Exception ex)
            {
                bolSuccess = false;
                if (ex.Message.ToLower().Contains("string is not in the form required for an e-mail address"))
                {
                    bolSuccess = true;
                    Status = "C";
                }
                else
                    if (ShowMsg)
                {
                    ShowRetryCancel = true;
                    ErrorMessage = ex.Message + "\r\nInner Exception:" + (ex.InnerException != null ? ex.InnerException.ToString() : "");
                }

            }
            return bolSuccess;
        }
        /// <summary>
        /// Sends one templated message through an HTTP JSON API and returns an empty string on
        /// success or an error text on failure; failures are also logged. Body must be a JSON
        /// value, which is used as the template's merge data.
        /// </summary>
        public string SendDirectMailAPI(string MailTo, string Body ,string TemplateKey)
        {
            string BounceMailID = "noreply@bounce.notifications.vendor.example";
            string ErrorMessage = "";
            try
            { 
                string MailFrom = "clientmail@notifications.vendor.example";
                string displayName = "ERP Notification Team";
                ServicePointManager.SecurityProtocol = SecurityProtocolType.Tls12;
                HttpWebRequest httpWebRequest =(HttpWebRequest)WebRequest.Create("https://api.zeptomail.com/v1.1/email/template/batch");
                httpWebRequest.Accept = "application/json";
                httpWebRequest.ContentType ="application/json";
                httpWebRequest.Method = "POST";
                httpWebRequest.PreAuthenticate = true;

                // The token is sent with a scheme prefix in the Authorization header;
                // PreAuthenticate alone adds nothing, because no credentials object is set.
                httpWebRequest.Headers.Add("Authorization", "Zoho-enczapikey " + ApiToken);


                // Builds {template_alias, bounce_address, from:{address,name},
                // to:[{email_address:{address,name:""}, merge_info}]} with a single recipient; a
                // Body that is not valid JSON makes JToken.Parse throw, and that message is
                // returned.
                JObject JOJson = new JObject { ["template_alias"] = TemplateKey, ["bounce_address"] = BounceMailID, ["from"] = new JObject { ["address"] = MailFrom, ["name"] = displayName }, ["to"] = new JArray(new JObject { ["email_address"] = new JObject { ["address"] = MailTo, ["name"] = "" }, ["merge_info"] = JToken.Parse(Body) }) };
                byte[] requestPayload = (new UTF8Encoding()).GetBytes(JOJson.ToString());
                using (Stream stm = httpWebRequest.GetRequestStream())
                    stm.Write(requestPayload, 0, requestPayload.Length);

                string response;
                // A non-success HTTP status makes GetResponse throw a WebException, so such errors
                // come back as the exception message, not from the JSON below.
                using (HttpWebResponse httpResponse = (HttpWebResponse)httpWebRequest.GetResponse())
                using (Stream respStr = httpResponse.GetResponseStream())
                using (StreamReader readStream = new StreamReader(respStr))
                    response = readStream.ReadToEnd();
                var jsonResult = JsonConvert.DeserializeObject<Root>(response);

                // A 2xx reply whose message is not "OK" returns the first entry's message from
                // data, or the top-level message when data is empty.
                if (jsonResult.message != "OK")
                {
                    if(jsonResult.data.Count > 0)
                    ErrorMessage = jsonResult.data[0].message;
                    else
                        ErrorMessage = jsonResult.message;
                }

            }

            catch (Exception ex)
            {
                ErrorMessage = ex.Message;
                 SystemClass.GlobalError.ErrorHandling(100, ex, false, "Send Email", "SendEMail_SendDirectMailAPI");
            }
            return ErrorMessage;
        }

    }
    /// <summary>
    /// One entry of the API reply's data array, filled by Json.NET by matching property names.
    /// </summary>
    public class Data
    {
        public string code { get; set; }
        public List<object> additional_info { get; set; }
        public string message { get; set; }
    }

    /// <summary>
    /// Top-level shape of the API reply; only message and data are read.
    /// </summary>
    public class Root
    {
        public List<Data> data { get; set; }
        public string message { get; set; }
        public string request_id { get; set; }
        /// <summary>
        /// The @ prefix allows the C# keyword "object" as the name that matches the JSON field
        /// "object".
        /// </summary>
        public string @object { get; set; }

    }
    #region ISandEmail Interface
    /// <summary>
    /// Dual COM interface whose two members are also reachable by dispatch ID through IDispatch.
    /// </summary>
    [GuidAttribute("CBA85B94-9C11-43aa-84F6-30B90145FD3E")]
    [InterfaceType(ComInterfaceType.InterfaceIsDual)]

    public interface ISandEmail
    {
        /// <summary>
        /// Maps to the overload that takes all server settings as arguments, so COM callers need no
        /// prior SetMailSettings call.
        /// </summary>
        [DispId(0)]
        bool SendMail(string MailFrom, string Password, string MailServer, string MailTo, string MailCC, string MailBCC, string Subject, string Message, string AttachFileList, bool ShowMsg, ref string ErrorMessage, ref bool ShowOkCancel, string MailSign);
        [DispId(1)]
        bool CheckInternetConnection();
    }
    #endregion ISandEmail
}
