/*
 * HTTP client of the note server. Every call posts to <server>/api/... and reads one string from
 * the JSON object it gets back; a failure becomes null plus a short reason in err: the server's own
 * "error" text when it sends one, otherwise what went wrong on the way. Login keeps the token the
 * server hands out and sends it with every later call. An instance that holds no token yet logs in
 * first with the password that Upload or Create is given.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Text;
using System.Web.Script.Serialization;

namespace MemoFloat {
    internal sealed class Api {
        readonly string server;
        string token;
        public string Username;

        public Api(string server) { this.server = (server ?? "").TrimEnd('/'); }

        public bool Login(string password, out string err) {
            var body = new Dictionary<string, object> { { "username", Username }, { "password", password } };
            string t = Post("/api/login", Json(body), "application/json", "token", out err);
            if (t == null) return false;
            token = t;
            return true;
        }

        /// <summary>
        /// Sends the image bytes as they are, with width and height in the query; returns the id
        /// the server gives the image.
        /// </summary>
        public string Upload(byte[] data, string contentType, int width, int height, string password, out string err) {
            if (token == null && !Login(password, out err)) return null;
            return Post("/api/upload?width=" + width + "&height=" + height, data, contentType, "id", out err);
        }

        /// <summary>
        /// Saves a note with the ids of images uploaded before; number is the one the server gives
        /// the note, which is also what a success returns.
        /// </summary>
        public string Create(string text, List<string> imageIds, string password, out string number, out string err) {
            number = null;
            if (token == null && !Login(password, out err)) return null;
            var body = new Dictionary<string, object> { { "text", text }, { "images", imageIds } };
            number = Post("/api/notes", Json(body), "application/json", "number", out err);
            return number;
        }

        /// <summary>
        /// Opens the server's page, which lists every note, in the default browser.
        /// </summary>
        public void OpenWeb() {
            try {
                // Mono's shell execute opens no URL, so on Linux the desktop's opener is called.
                if (Environment.OSVersion.Platform == PlatformID.Unix) System.Diagnostics.Process.Start("xdg-open", server + "/");
                else System.Diagnostics.Process.Start(server + "/");
            } catch (Exception e) { Float.Log("web    FAIL " + e.Message); }
        }

        static byte[] Json(object o) { return Encoding.UTF8.GetBytes(new JavaScriptSerializer().Serialize(o)); }

        /// <summary>
        /// Posts the body and returns the string under key in the JSON answer, or null with err.
        /// </summary>
        string Post(string path, byte[] body, string contentType, string key, out string err) {
            err = null;
            string text;
            try {
                var req = (HttpWebRequest)WebRequest.Create(server + path);
                req.Method = "POST";
                req.ContentType = contentType;
                req.Timeout = 20000;
                if (token != null) req.Headers["Authorization"] = "Bearer " + token;
                using (Stream s = req.GetRequestStream()) s.Write(body, 0, body.Length);
                using (var resp = req.GetResponse())
                using (var rd = new StreamReader(resp.GetResponseStream(), Encoding.UTF8)) text = rd.ReadToEnd();
            } catch (WebException e) {
                var resp = e.Response as HttpWebResponse;
                if (resp == null) { err = "连不上服务器：" + e.Message; return null; }
                using (var rd = new StreamReader(resp.GetResponseStream(), Encoding.UTF8))
                    err = Read(rd.ReadToEnd(), "error") ?? "服务器返回 " + (int)resp.StatusCode;
                return null;
            } catch (Exception e) {
                err = "请求失败：" + e.Message;
                return null;
            }
            string v = Read(text, key);
            if (v == null) err = "服务器的回答看不懂";
            return v;
        }

        /// <summary>
        /// The string under key in a JSON object, or null when the text is no such object.
        /// </summary>
        static string Read(string json, string key) {
            try {
                var o = new JavaScriptSerializer().DeserializeObject(json) as Dictionary<string, object>;
                object v;
                return o != null && o.TryGetValue(key, out v) ? v as string : null;
            } catch { return null; }
        }
    }
}
