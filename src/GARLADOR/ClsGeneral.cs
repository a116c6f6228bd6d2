using System;
using System.Net;
using System.Net.Mail;
using System.Text;

namespace GARLADOR
{
    public class ClsGeneral
    {
        /// <summary>
        /// Decodes a value that the config file or rx_emailsetting stores encoded: Base64 of its
        /// UTF-8 text.
        /// </summary>
        public static String DecodePassword(String EncodedValue)
        {
            return Encoding.UTF8.GetString(Convert.FromBase64String(EncodedValue));
        }

        /// <summary>
        /// Sends one mail through the SMTP server, logging in as the sender. Errors reach the caller.
        /// </summary>
        public static bool SendMyMail(String ToEmail, String FromEmail, String Subject, String CC, String BCC, String Body, bool IsHtml, String Password, String SMTPServer, String SMTPPort, String EnableSsl)
        {
            using (MailMessage mail = new MailMessage(FromEmail, ToEmail, Subject, Body))
            {
                mail.IsBodyHtml = IsHtml;
                if (CC != "") mail.CC.Add(CC);
                if (BCC != "") mail.Bcc.Add(BCC);
                using (SmtpClient smtp = new SmtpClient(SMTPServer, Convert.ToInt32(SMTPPort)))
                {
                    smtp.Credentials = new NetworkCredential(FromEmail, Password);
                    smtp.EnableSsl = EnableSsl.Trim().ToLower() == "true";
                    smtp.Send(mail);
                }
            }
            return true;
        }
    }
}
