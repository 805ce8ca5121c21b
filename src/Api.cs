/*
 * Sends results to the remote check service. Post sends JSON for a named action and returns the
 * response body even for HTTP error statuses. Save wraps the report with a consent flag and turns
 * the reply into either a diagnosis code or a message. Handoff reports a code as a best-effort
 * follow-up.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Text;
using System.Web.Script.Serialization;

namespace QuateRix
{
    public static class Api
    {
        /// <summary>
        /// The request has a 20 second timeout; failures while writing the body throw to the
        /// caller.
        /// </summary>
        private static string Post(string action, string json)
        {
            HttpWebRequest req = (HttpWebRequest)WebRequest.Create((Environment.GetEnvironmentVariable("QUATERIX_API") ?? "https://dorratro.example/check/api.php") + "?a=" + action);
            req.Method = "POST";
            req.ContentType = "application/json; charset=utf-8";
            req.UserAgent = "QuateRix/2.0.0";
            req.Timeout = 20000;
            byte[] body = Encoding.UTF8.GetBytes(json);
            req.ContentLength = body.Length;
            using (Stream s = req.GetRequestStream()) { s.Write(body, 0, body.Length); }
            try
            {
                using (HttpWebResponse res = (HttpWebResponse)req.GetResponse())
                using (StreamReader r = new StreamReader(res.GetResponseStream(), Encoding.UTF8))
                    return r.ReadToEnd();
            }
            catch (WebException we) when (we.Response != null)
            {
                using (StreamReader r = new StreamReader(we.Response.GetResponseStream(), Encoding.UTF8))
                    return r.ReadToEnd();
            }
        }

        /// <summary>
        /// A non-null Code means the save worked; otherwise Message may hold text or be null.
        /// </summary>
        public class Result
        {
            public string Code;
            public string Message;
        }

        public static Result Save(Dictionary<string, object> report)
        {
            JavaScriptSerializer ser = new JavaScriptSerializer { MaxJsonLength = 1024 * 1024 };
            try
            {
                string resp = Post("save", ser.Serialize(new Dictionary<string, object> { { "consent", true }, { "report", report } }));
                Dictionary<string, object> r = ser.Deserialize<Dictionary<string, object>>(resp);
                object code, message;
                // The code must be a JSON string; any other type falls through to the message
                // path.
                if (r != null && r.TryGetValue("code", out code) && code is string)
                    return new Result { Code = (string)code };
                return new Result { Message = r != null && r.TryGetValue("message", out message) ? message as string : null };
            }
            catch (Exception)
            {
                // Every failure, including a reply that is not JSON, gives this fixed message.
                return new Result { Message = "저장하지 못했어요. 인터넷 연결을 확인하고 다시 눌러 주세요." };
            }
        }

        /// <summary>
        /// Errors are swallowed and the reply is ignored.
        /// </summary>
        public static void Handoff(string code)
        {
            try
            {
                Post("handoff", new JavaScriptSerializer().Serialize(new Dictionary<string, object> { { "code", code } }));
            }
            catch { }
        }
    }
}
