/*
 * Checks that WebRequestHelper's synchronous GET reports each response's own status, text and
 * error, calling the test server's contact endpoint.
 */
using System;
using System.Collections.Generic;
using System.Net;
using System.Text;
using SolnoRen.Models;
using SolnoRen.Utility;
using Xunit;

namespace SolnoRen.Tests.Utility
{
    public class WebRequestHelperTests
    {
        [Fact]
        public void EachRequestOnOneHelperAnswersOnlyForItself()
        {
            OtherPhone other = OtherPhone.Create("Other", false);
            // The Authorization header is OAuth followed by the base64 of the phone's login token
            // in UTF-8.
            Dictionary<string, string> headers = new Dictionary<string, string>
            {
                { "Authorization", "OAuth " + Convert.ToBase64String(Encoding.UTF8.GetBytes(other.LoginToken)) }
            };
            string url = TestSetup.ServerUrl + "/api/v2/contact?address=nobody";
            WebRequestHelper helper = new WebRequestHelper();

            // With no headers the server refuses the call, and the helper returns a model carrying
            // the status and an exception message instead of throwing.
            WebResponseModel refused = helper.GetStringSync(url, null);
            Assert.Equal(HttpStatusCode.Unauthorized, refused.StatusCode);
            Assert.NotNull(refused.ExceptionMessage);

            WebResponseModel answered = helper.GetStringSync(url, headers);
            Assert.Equal(HttpStatusCode.OK, answered.StatusCode);
            Assert.Null(answered.ExceptionMessage);

            // A third unauthorized call on the same helper has no response text, so nothing from
            // the authorized answer carries over.
            Assert.Null(helper.GetStringSync(url, null).ResponseString);
        }
    }
}
