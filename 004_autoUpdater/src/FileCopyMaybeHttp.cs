using System;
using System.Net;
using System.IO;
using System.Threading.Tasks;

namespace autoUpdater
{
    /// <summary>
    /// Copies files and checks their existance, both locally or web served.
    /// Name is due to the ability to allow to copy files from an web address
    /// as if this address where a local file.
    /// </summary>
    public class FileCopyMaybeHttp
    {
        /// <summary>
        /// Checks either http or local file existance.
        /// http is detected by the protocol specifier only.
        /// </summary>
        /// <param name="file"></param>
        /// <returns></returns>
        public bool fileExists(string file)
        {
            // Only the scheme prefix decides the route, so a file URL takes the local branch,
            // where verifyFileExists turns it into a path.
            if (isWebFile(file))
            {
                return UrlExists(file);
            }
            else
            {
                // One second is allowed here, twice the limit CopyFile uses. A check still running
                // after that counts as a missing file.
                return verifyFileExists(file,1000);
            }
        }

        /// <summary>
        /// returns true on success, false else
        /// </summary>
        public bool CopyFile(string source, string destination)
        {

            // This directory is to be created before updating a file.
            // Otherwise the download/copy operation will fail if destination folder does not exist.
            Directory.CreateDirectory(Path.GetDirectoryName(destination));

            if (isWebFile(source))
            {
                return CopyFileHttp(source, destination);
            }
            else
            {
                // A source that cannot be confirmed within 500 ms is reported as a failed copy,
                // and File.Copy is never attempted.
                if (!verifyFileExists(source, 500))
                {
                    return false;
                }
                try
                {
                    // The true argument overwrites an existing destination, so copying an update
                    // over an installed file can succeed.
                    File.Copy(source, destination, true);
                } catch (Exception)
                {
                    // Any exception, such as a locked or access-denied destination, becomes false
                    // instead of reaching the caller.
                    return false;
                }
                return true;
            }
        }

        /// <summary>
        /// Checks for http or https protocol specifier.
        /// Done in this way to overcome restrictions
        /// from Uri constructor.
        /// </summary>
        /// <param name="file"></param>
        /// <returns></returns>
        public bool isWebFile(string file)
        {
            string f = file.ToLowerInvariant();

            // Both StartsWith calls run because | does not short-circuit, but the result equals
            // that of ||.
            if (f.StartsWith("http://") | f.StartsWith("https://"))
            {
                return true;
            }

            return false;
        }

        /// <summary>
        /// returns true on success, false else
        /// </summary>
        public bool CopyFileHttp(string source, string destination)
        {
            // The parameterless constructor gives the download a 15000 ms timeout.
            WebDownload client = new WebDownload();
            try
            {
                client.DownloadFile(source, destination);
            }
            catch (Exception)
            {
                // Download errors, timeouts and HTTP error statuses all end up here as false.
                return false;
            } finally
            {
                // The finally block disposes the client on both the success and the failure path.
                client.Dispose();
            }
            return true;
        }

        /// <summary>
        /// Tests if remote file URL exists
        /// by sending a HEAD request.
        /// </summary>
        public bool UrlExists(string file)
        {
            bool result = false;
            HttpWebResponse webresponse = null;
            HttpWebRequest webrequest = (HttpWebRequest)WebRequest.Create(file);
            // HEAD asks for headers only, so the file body is never transferred just to test
            // existence.
            webrequest.Method = "HEAD";
            // A timeout avoids long waits in case of non-existing servers.
            webrequest.Timeout = 15000;
            // Redirects are not followed, so a 302 answer arrives here unchanged and is accepted
            // by the status test below without visiting its target.
            webrequest.AllowAutoRedirect = false;
            try
            {
                webresponse = (HttpWebResponse)webrequest.GetResponse();

                // Only 200 and 302 count as existing, and any other returned status, e.g. 301 or
                // 204, gives false. Error statuses such as 404 make GetResponse throw a
                // WebException, which the catch turns into false.
                result = (
                    webresponse.StatusCode == HttpStatusCode.OK
                    ||
                    webresponse.StatusCode == HttpStatusCode.Found
                );
            }
            catch // intentionally not explicitely catching "Exception"
            {
                // File seems not to exist, or other network problem
                result = false;
            }
            finally
            {
                // Closing the response releases the connection even when the status test fails.
                if (webresponse != null)
                {
                    webresponse.Close();
                }
            }
            return result;
        }

        /// <summary>
        /// More stable functionality to verify if file exists, because maximal timeout is available.
        /// Is required in case of inaccessible network drives.
        /// </summary>
        /// <param name="path">path to check file existance for. Also local file URLs are accepted.</param>
        /// <param name="timeout">Timeout in milliseconds. Returns false, if the timeout is exceeded.</param>
        /// <returns></returns>
        private static bool verifyFileExists(string path, int timeout)
        {
            Uri uri;
            string localPath = Uri.TryCreate(path, UriKind.Absolute, out uri) ? uri.LocalPath : path;
            // FileInfo.Exists runs on a separate task so the caller can stop waiting when a
            // network drive hangs.
            var fileExistsTask = new Task<bool>(() => new FileInfo(localPath).Exists);
            fileExistsTask.Start();
            // Wait returns false on timeout, so Result is only read for a finished task. A task
            // that times out is left running.
            return fileExistsTask.Wait(timeout) && fileExistsTask.Result;
        }

    }

}
