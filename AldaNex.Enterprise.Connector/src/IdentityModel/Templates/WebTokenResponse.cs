using System;
using System.Net;
using AldaNex.Enterprise.IdentityModel.ServiceModel;

namespace AldaNex.Enterprise.IdentityModel.Templates
{
    /// <summary>
    /// HTML page that hands an issued token to the relying party: the browser posts it to the
    /// reply address as the form field "token" as soon as the page loads.
    /// </summary>
    public static class WebTokenResponse
    {
        private const string HtmlPostForm =
@"<!DOCTYPE html>
<html>
<head><title>AldaNex SSO</title></head>
<body onload=""document.forms[0].submit()"">
<form method=""post"" action=""{0}"">
<input type=""hidden"" name=""token"" value=""{1}"" />
<noscript><input type=""submit"" value=""Continue"" /></noscript>
</form>
</body>
</html>";

        public static string GetHtmlPostForm(WebSecurityTokenResponse response)
        {
            if (response == null)
                throw new ArgumentNullException("response");

            return string.Format(HtmlPostForm, WebUtility.HtmlEncode(response.ReplyToAddress), WebUtility.HtmlEncode(response.Token));
        }
    }
}
