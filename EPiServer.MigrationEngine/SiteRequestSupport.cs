/*
 * Copies a page and its ".cs" code-behind file from the "SiteDeployedPages" folder next to the
 * running assembly into the target site's directory. It calls that site over HTTP with a GET or a
 * form-encoded POST, returns the response body, and deletes the copies afterwards. One static flag
 * records that a deployment happened. It is not kept per page, so once any page is deployed, a
 * later checked call skips copying even for a different page name. The IIS check has a side
 * effect: it starts the web service if that service is stopped.
 */
using System;
using System.IO;
using System.Reflection;
using System.ServiceProcess;
using System.Net;
using System.Text;

namespace EPiServer.Migration
{
    public static class SiteRequestSupport
    {
        // Indicator whether pages are already deployed
        private static bool deployed = false;

        // List of Properties to convert
        internal static string _propertiesToConvert = string.Empty;

        // Deploy all necessary pages to the site
        internal static void DeployPages(string pageName, bool checkForDeployed)
        {
            // With checkForDeployed false, the copy logic always runs. Files already in the site
            // are still left untouched by the existence checks below.
            if (checkForDeployed && deployed)
            {
                return;
            }

            // Move deployment pages to the site

            // aspx copy
            FileInfo fileToDeploy = new FileInfo(Path.GetDirectoryName(Assembly.GetExecutingAssembly().Location)
                + "\\SiteDeployedPages\\" + pageName);

            // The target path is the target config's SiteLocation, a backslash, and the page name,
            // so pageName may include a relative subfolder.
            FileInfo destinationFile = new FileInfo(MigrationEngine.ConfigurationHandler.TargetConfig.SiteLocation
                + "\\" + pageName);

            // An existing file in the site is kept as is, so an older deployed copy is not
            // refreshed by this call.
            if (!destinationFile.Exists)
            {
                fileToDeploy.CopyTo(destinationFile.FullName, true);
            }
            // Attributes are reset to Normal whether the file was just copied or already existed.
            // This clears a read-only flag that would make the later FileInfo.Delete in
            // DeleteDeployedPages throw.
            File.SetAttributes(destinationFile.FullName, FileAttributes.Normal);

            // cs copy
            FileInfo fileCsToDeploy = new FileInfo(Path.GetDirectoryName(Assembly.GetExecutingAssembly().Location)
                + "\\SiteDeployedPages\\" + pageName + ".cs");

            FileInfo destinationCsFile = new FileInfo(MigrationEngine.ConfigurationHandler.TargetConfig.SiteLocation
                + "\\" + pageName + ".cs");

            if (!destinationCsFile.Exists)
            {
                fileCsToDeploy.CopyTo(destinationCsFile.FullName, true);
            }
            File.SetAttributes(destinationCsFile.FullName, FileAttributes.Normal);

            // The flag is only set after both copies succeed. If a copy throws, it stays false and
            // a later checked call tries again.
            deployed = true;
        }

        // Delete all pages deployed when pressing close or after sucessfull migration
        internal static void DeleteDeployedPages(string pageName)
        {
            // aspx
            FileInfo fileInTarget = new FileInfo(MigrationEngine.ConfigurationHandler.TargetConfig.SiteLocation
                + "\\" + pageName);
            // A missing file is skipped, so calling this twice, or before any deployment, does not
            // throw.
            if (fileInTarget.Exists)
            {
                // The read-only flag must be cleared first, because FileInfo.Delete refuses to
                // remove a read-only file.
                File.SetAttributes(fileInTarget.FullName, FileAttributes.Normal);
                fileInTarget.Delete();
            }

            // cs
            FileInfo destinationCsFile = new FileInfo(MigrationEngine.ConfigurationHandler.TargetConfig.SiteLocation
                + "\\" + pageName + ".cs");
            if (destinationCsFile.Exists)
            {
                File.SetAttributes(destinationCsFile.FullName, FileAttributes.Normal);
                destinationCsFile.Delete();
            }
        }

        // Check if IIS service is already started
        internal static bool IISStarted
        {
            get
            {
                // "w3svc" is the Windows service name of the IIS web publishing service.
                using (ServiceController controller = new ServiceController("w3svc"))
                {
                    if (controller.Status != ServiceControllerStatus.Running)
                    {
                        controller.Start();
                        try
                        {
                            // The wait is capped at 10 seconds. The timeout exception is
                            // swallowed, so the status check below decides the result.
                            controller.WaitForStatus(ServiceControllerStatus.Running, TimeSpan.FromSeconds(10));
                        }
                        catch (System.ServiceProcess.TimeoutException)
                        {
                        }
                    }

                    // A service still starting after the wait answers false.
                    return (controller.Status == ServiceControllerStatus.Running);
                }
            }
        }

        /// <summary>
        /// This is the public face of the internal field above. Both refer to the same static
        /// string, which starts empty and is shared by every caller.
        /// </summary>
        public static string PropertiesToConvert
        {
            get
            {
                return _propertiesToConvert;
            }
            set
            {
                _propertiesToConvert = value;
            }
        }

        // Make a web request against migrationengine page in web site
        internal static string MakeSiteGetRequest(Uri url)
        {
            // Creates and configures the web request
            HttpWebRequest objRequest = WebRequest.Create(url) as HttpWebRequest;
            // -1 equals Timeout.Infinite, so a page that never answers blocks the calling thread
            // indefinitely.
            objRequest.Timeout = -1; //disable
            objRequest.UserAgent = @"Mozilla/4.0 (compatible; MSIE 5.5; Windows NT 4.0)";

            // Sends the request and gets the resonse
            HttpWebResponse objResponse = objRequest.GetResponse() as HttpWebResponse;
            // GetResponse already throws WebException for 4xx and 5xx responses. This check also
            // rejects other non-200 replies, such as 204.
            if (objResponse.StatusCode != HttpStatusCode.OK)
            {
                throw new WebException(objResponse.StatusDescription);
            }

            // Gets the response stream
            StreamReader objSr = new StreamReader(objResponse.GetResponseStream());
            // The whole body is read into memory as one string. Without an explicit encoding,
            // StreamReader decodes it as UTF-8 unless a byte order mark says otherwise.
            string reply = objSr.ReadToEnd();
            objSr.Close();

            // Closes the response
            objResponse.Close();

            return reply;
        }

        internal static string MakeSitePostRequest(Uri url, string postData)
        {
            // Creates and configures the web request
            HttpWebRequest objRequest = WebRequest.Create(url) as HttpWebRequest;
            // POST differs from the GET path above only in the request body written before
            // GetResponse.
            objRequest.Method = @"POST";
            objRequest.Timeout = -1; //disable
            objRequest.UserAgent = @"Mozilla/4.0 (compatible; MSIE 5.5; Windows NT 4.0)";

            UTF8Encoding utfEncoding = new UTF8Encoding();
            // postData is sent as given and is not URL-encoded here. The caller must pass an
            // already-encoded "name=value&..." string.
            byte[] encodedPostData = utfEncoding.GetBytes(postData);
            objRequest.ContentType = @"application/x-www-form-urlencoded";
            // ContentLength counts bytes, not characters. For example, "a=é" is 3 characters but 4
            // UTF-8 bytes, so a length of 4 is sent.
            objRequest.ContentLength = encodedPostData.Length;
            Stream requestStream = objRequest.GetRequestStream();
            requestStream.Write(encodedPostData, 0, encodedPostData.Length);
            // The body must be fully written and the stream closed before GetResponse is called.
            requestStream.Close();

            // Sends the request and gets the resonse
            HttpWebResponse objResponse = objRequest.GetResponse() as HttpWebResponse;
            if (objResponse.StatusCode != HttpStatusCode.OK)
            {
                throw new WebException(objResponse.StatusDescription);
            }

            // Gets the response stream
            StreamReader objSr = new StreamReader(objResponse.GetResponseStream());
            string reply = objSr.ReadToEnd();
            objSr.Close();

            // Closes the response
            objResponse.Close();

            return reply;
        }
    }
}
