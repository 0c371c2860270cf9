/*
 * Moves files over FTP with FtpWebRequest, always in binary mode with no proxy and the given user
 * name and password. ReadFile returns a remote file as text, UploadFile sends a local file, and
 * DownloadFile saves a remote file into a local folder. The three build their URLs differently, so
 * the expected form of FtpUrl depends on the method, and only UploadFile lets transfer failures
 * propagate.
 */
using System;
using System.IO;
using System.Net;

namespace cadmin_api.Helpers
{
    public class FTPHelper
    {
        public static string ReadFile(string FtpUrl, string FileNameToDownload, string userName, string password)
        {
            String lsFileContent = null;

            // Get the name of the file to Download.
            string fileName = new FileInfo(FileNameToDownload).Name;

            // Create FTP Request.
            string uri = string.Format("{0}{1}", FtpUrl, FileNameToDownload);

            // Create FTP Request.
            FtpWebRequest request = (FtpWebRequest)WebRequest.Create(uri);
            request.Method = WebRequestMethods.Ftp.DownloadFile;

            // Enter FTP Server credentials.
            request.Credentials = new NetworkCredential(userName, password);
            request.UseBinary = true;
            request.Proxy = null;


            try
            {
                // Read the File Data.
                using FtpWebResponse response = (FtpWebResponse)request.GetResponse();
                using Stream responseStream = response.GetResponseStream();
                using StreamReader sr = new StreamReader(responseStream);
                // Reads the whole file into one string, decoded as UTF-8.
                lsFileContent = sr.ReadToEnd();
            }
            catch (Exception ex)
            {
                Console.WriteLine(ex.Message);
            }
            return lsFileContent;
        }

        public static string UploadFile(string FtpUrl, string fileName, string userName, string password, string UploadDirectory = "")
        {
            // Get the object used to communicate with the server.
            // Get the name of the file to upload.
            string lsFileName = new FileInfo(fileName).Name;


            // Create FTP Request.
            string lsUri = string.Format("{0}{1}/{2}", FtpUrl, UploadDirectory, lsFileName);

            FtpWebRequest request = (FtpWebRequest)WebRequest.Create(lsUri);
            request.Proxy = null; // Must set this. Proxy = null

            request.Method = WebRequestMethods.Ftp.UploadFile;

            // Enter FTP Server credentials.
            request.Credentials = new NetworkCredential(userName, password);
            request.UseBinary = true;
            request.UsePassive = true;

            // Copy the contents of the file to the request stream.
            byte[] fileBinary = File.ReadAllBytes(fileName); // Read to bytes
            request.ContentLength = fileBinary.Length; // Must set this. ContentLength = bytes.Length;

            using (Stream requestStream = request.GetRequestStream())
                requestStream.Write(fileBinary, 0, fileBinary.Length);

            using FtpWebResponse response = (FtpWebResponse)request.GetResponse();

            return response.StatusDescription;
        }


        /// <summary>
        /// Unlike ReadFile, inserts a slash after FtpUrl, so FtpUrl should not end with one. The
        /// local copy goes to tempDirPath/name, replacing any existing file; the result is the
        /// server's status text, or empty if the transfer fails.
        /// </summary>
        public static string DownloadFile(string FtpUrl, string FileNameToDownload, string userName, string password, string tempDirPath)
        {

            String result = "";

            // Get the name of the file to Download.
            string fileName = new FileInfo(FileNameToDownload).Name;

            string tempPath = tempDirPath + "/" + fileName;

            // Create FTP Request.
            string uri = string.Format("{0}/{1}", FtpUrl, FileNameToDownload);
            FtpWebRequest request = (FtpWebRequest)WebRequest.Create(uri);
            request.Method = WebRequestMethods.Ftp.DownloadFile;

            // Enter FTP Server credentials.
            request.Credentials = new NetworkCredential(userName, password);
            request.UseBinary = true;
            request.Proxy = null;


            try
            {
                using FtpWebResponse response = (FtpWebResponse)request.GetResponse();
                using Stream responseStream = response.GetResponseStream();

                byte[] buffer = new Byte[2048];

                using FileStream fs = new FileStream(tempPath, FileMode.Create);

                // Copies in 2048-byte chunks until Read returns 0, which marks the end of the
                // remote stream.
                int readCount = responseStream.Read(buffer, 0, buffer.Length);
                while (readCount > 0)
                {
                    fs.Write(buffer, 0, readCount);
                    readCount = responseStream.Read(buffer, 0, buffer.Length);
                }

                result = response.StatusDescription;
            }
            catch (Exception ex)
            {
                Console.WriteLine(ex.Message);
            }
            return result;
        }
    }
}
