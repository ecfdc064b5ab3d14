// Stand-in for the sign-in service that ConnectToMovescountView opens. It serves a plain form at
// /auth and /<xx>/auth on http://localhost (port 80, or the port given as the argument) and
// answers with the redirect that the app waits for: allowing gives a new random user key and the
// e-mail address (an empty one shows the form again), refusing gives access_denied. Any other
// path is a 404.
using System;
using System.IO;
using System.Linq;
using System.Net;
using System.Text;
using System.Text.RegularExpressions;

namespace SignIn
{
    public static class Program
    {
        private const string Form =
            "<!DOCTYPE html><html><head><title>Sign in</title></head><body>" +
            "<form method=\"post\" action=\"{0}\">" +
            "<p><label>E-mail <input type=\"email\" name=\"email\" required></label></p>" +
            "<p><input type=\"submit\" name=\"answer\" value=\"Allow\"> " +
            "<input type=\"submit\" name=\"answer\" value=\"Refuse\" formnovalidate></p>" +
            "</form></body></html>";

        public static void Main(string[] args)
        {
            string port = args.Length > 0 ? args[0] : "80";
            var listener = new HttpListener();
            listener.Prefixes.Add(string.Format("http://localhost:{0}/", port));
            listener.Start();
            Console.WriteLine("Sign-in stand-in serving http://localhost:{0}/auth", port);

            while (true)
            {
                HttpListenerContext context = listener.GetContext();
                try
                {
                    Answer(context.Request, context.Response);
                }
                catch (Exception ex)
                {
                    Console.Error.WriteLine(ex.Message);
                }
                context.Response.Close();
            }
        }

        private static void Answer(HttpListenerRequest request, HttpListenerResponse response)
        {
            if (!Regex.IsMatch(request.Url.AbsolutePath, "^(/[a-z]{2})?/auth$"))
            {
                response.StatusCode = 404;
                Write(response, "<!DOCTYPE html><html><head><title>404 Not Found</title></head><body>Not found</body></html>");
                return;
            }

            string body;
            using (var reader = new StreamReader(request.InputStream, Encoding.UTF8))
            {
                body = reader.ReadToEnd();
            }
            var fields = body.Split('&').Select(p => p.Split(new[] { '=' }, 2)).Where(p => p.Length == 2)
                .ToLookup(p => WebUtility.UrlDecode(p[0]), p => WebUtility.UrlDecode(p[1]));

            bool allow = fields["answer"].FirstOrDefault() == "Allow";
            string email = fields["email"].FirstOrDefault() ?? "";
            if (request.HttpMethod != "POST" || (allow && email.Length == 0))
            {
                Write(response, string.Format(Form, WebUtility.HtmlEncode(request.Url.PathAndQuery)));
                return;
            }

            response.StatusCode = 302;
            response.RedirectLocation = allow
                ? string.Format("movescount://authorized/?userkey={0}&email={1}",
                    Guid.NewGuid().ToString("N"), Uri.EscapeDataString(email))
                : "movescount://authorized/?error=access_denied";
        }

        private static void Write(HttpListenerResponse response, string html)
        {
            byte[] bytes = Encoding.UTF8.GetBytes(html);
            response.ContentType = "text/html; charset=utf-8";
            response.OutputStream.Write(bytes, 0, bytes.Length);
        }
    }
}
