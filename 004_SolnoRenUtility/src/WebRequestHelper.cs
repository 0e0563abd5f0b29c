using System;
using System.Collections.Generic;
using System.Net;
using System.IO;
using System.Text;
using System.Threading;
using SolnoRen.Models;

namespace SolnoRen.Utility
{
    /// <summary>
    /// Turns the platform's callback-based HTTP calls into blocking calls. One instance holds one
    /// wait handle and one response model, so it must run only one request at a time.
    /// </summary>
    public class WebRequestHelper
    {
        private ManualResetEvent _resetEvent;
        private string _postData = string.Empty;
        private string _jsonResponseString = string.Empty;
        /// <summary>
        /// Each call starts a new model, so no field of an earlier request reaches a later one.
        /// </summary>
        private WebResponseModel _responseModel = new WebResponseModel();

        // sync instead of async for write storage service - using this for now
        public WebResponseModel GetStringSync(string url, Dictionary<string, string> headers)
        {
            // A new wait handle is made for each call, so the callback must signal the handle of
            // the call that started it.
            _resetEvent = new ManualResetEvent(false);
            _responseModel = new WebResponseModel();
            WebRequest request = WebRequest.Create(url);
            request.Method = "GET";

            // set request headers if any were supplied
            if (headers != null && headers.Count > 0)
            {
                foreach (KeyValuePair<string, string> header in headers)
                {
                    request.Headers[header.Key] = header.Value;
                }
            }

            // The request object is passed as the async state because the callback reads it back
            // to end the response.
            request.BeginGetResponse(new AsyncCallback(GetStringSyncCallback), request);

            // Blocks the calling thread until the callback signals. If this runs on the thread the
            // callback needs, it never returns.
            _resetEvent.WaitOne(); //releases wait handle in the finally block when we actually get some kind of response from the server
            _resetEvent.Dispose();

            return _responseModel;
        }

        /// <summary>
        /// Fills the shared response model from the reply. It always signals the waiting caller,
        /// whether the request succeeded or failed.
        /// </summary>
        private void GetStringSyncCallback(IAsyncResult asynchronousResult)
        {
            HttpWebRequest request = (HttpWebRequest)asynchronousResult.AsyncState;

            try
            {
                using (HttpWebResponse response = (HttpWebResponse)request.EndGetResponse(asynchronousResult))
                {
                    _responseModel.StatusCode = response.StatusCode;
                    _responseModel.StatusDescription = response.StatusDescription;

                    using (Stream streamResult = response.GetResponseStream())
                    {
                        using (StreamReader reader = new StreamReader(streamResult))
                        {
                            _responseModel.ResponseString = reader.ReadToEnd();
                        }
                    }
                }
            }
            catch (WebException webEx)
            {
                // Error statuses such as 404 arrive as a WebException. The status code is taken
                // from its response when there is one, which is then closed to free its
                // connection; with no response, only the exception message is recorded.
                var response = webEx.Response as HttpWebResponse;
                if (response != null)
                {
                    _responseModel.StatusCode = response.StatusCode;
                    response.Close();
                }
                _responseModel.ExceptionMessage = ExceptionHelper.GetExceptionString(webEx.GetBaseException());
            }
            catch (IOException ioEx)
            {
                // The connection dropped while the body was read.
                _responseModel.ExceptionMessage = ExceptionHelper.GetExceptionString(ioEx.GetBaseException());
            }
            finally
            {
                // Set in finally so the waiting caller is released even on failure. Exceptions
                // other than WebException and IOException still reach this line before they
                // propagate.
                _resetEvent.Set();
            }
        }

        /// <summary>
        /// These overloads fill in defaults in turn: no headers, then POST, then no content type.
        /// </summary>
        public WebResponseModel UploadStringSync(string url, string requestData)
        {
            return UploadStringSync(url, requestData, new Dictionary<string, string>());
        }

        public WebResponseModel UploadStringSync(string url, string requestData, Dictionary<string, string> headers)
        {
            return UploadStringSync(url, requestData, headers, "POST");
        }

        public WebResponseModel UploadStringSync(string url, string requestData, Dictionary<string, string> headers, string requestMethod)
        {
            return UploadStringSync(url, requestData, headers, requestMethod, "");
        }

        public WebResponseModel UploadStringSync(string url, string requestData, Dictionary<string, string> headers, string requestMethod, string contentType)
        {
            _resetEvent = new ManualResetEvent(false);
            _responseModel = new WebResponseModel();
            HttpWebRequest request = (HttpWebRequest)WebRequest.Create(url);
            request.Method = requestMethod;
            // An empty content type leaves the request's default unchanged.
            if (!string.IsNullOrEmpty(contentType))
            {
                request.ContentType = contentType;
            }


            // set request headers if any were supplied
            if (headers != null && headers.Count > 0)
            {
                foreach (KeyValuePair<string, string> header in headers)
                {
                    request.Headers[header.Key] = header.Value;
                }
            }

            // The body is stored in a field because the request-stream callback writes it later,
            // on another thread.
            _postData = requestData;
            request.BeginGetRequestStream(new AsyncCallback(UploadStringSyncRequestCallback), request);

            _resetEvent.WaitOne(); //releases wait handle in the finally block when we actually get some kind of response from the server
            _resetEvent.Dispose();

            return _responseModel;
        }

        /// <summary>
        /// Writes the body as UTF-8 and then asks for the response. When this fails, no response
        /// callback will run, so the caller's WaitOne is released here.
        /// </summary>
        private void UploadStringSyncRequestCallback(IAsyncResult asynchronousResult)
        {
            HttpWebRequest webRequest = (HttpWebRequest)asynchronousResult.AsyncState;

            try
            {
                // End the stream request operation
                using (Stream postStream = webRequest.EndGetRequestStream(asynchronousResult))
                {
                    // Create the post data
                    byte[] byteArray = Encoding.UTF8.GetBytes(_postData);

                    // Add the post data to the web request
                    postStream.Write(byteArray, 0, byteArray.Length);
                }

                // The response can be requested only after the request stream is closed, which the
                // using block above does.
                webRequest.BeginGetResponse(new AsyncCallback(UploadStringSyncCallback), webRequest);
            }
            catch (Exception ex)
            {
                _responseModel.ExceptionMessage = ExceptionHelper.GetExceptionString(ex.GetBaseException());
                _resetEvent.Set();
            }
        }

        private void UploadStringSyncCallback(IAsyncResult asynchronousResult)
        {
            HttpWebRequest request = (HttpWebRequest)asynchronousResult.AsyncState;

            try
            {
                using (HttpWebResponse response = (HttpWebResponse)request.EndGetResponse(asynchronousResult))
                {
                    _responseModel.StatusCode = response.StatusCode;
                    _responseModel.StatusDescription = response.StatusDescription;

                    using (Stream streamResult = response.GetResponseStream())
                    {
                        using (StreamReader reader = new StreamReader(streamResult))
                        {
                            _responseModel.ResponseString = reader.ReadToEnd();
                        }
                    }
                }
            }
            catch (WebException webEx)
            {
                var response = webEx.Response as HttpWebResponse;
                if (response != null)
                {
                    _responseModel.StatusCode = response.StatusCode;
                    response.Close();
                }
                _responseModel.ExceptionMessage = ExceptionHelper.GetExceptionString(webEx.GetBaseException());
            }
            catch (IOException ioEx)
            {
                // The connection dropped while the body was read.
                _responseModel.ExceptionMessage = ExceptionHelper.GetExceptionString(ioEx.GetBaseException());
            }
            finally
            {
                _resetEvent.Set();
            }
        }
    }
}
