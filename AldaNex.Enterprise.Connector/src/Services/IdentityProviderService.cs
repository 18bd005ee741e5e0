/*
 * Handles three ServiceStack requests. A GET with a token request returns an HTML form carrying a
 * token issued by TokenService, an OPTIONS call answers with the current time, and a GET with an
 * image request returns a 1x1 green PNG. The filter attribute marks every response as not
 * cacheable. Failures are returned as HttpError results with status 300 rather than thrown.
 */
using System;
using System.Drawing;
using System.IO;
using System.Net;
using AldaNex.Enterprise.IdentityModel;
using AldaNex.Enterprise.IdentityModel.ServiceModel;
using AldaNex.Enterprise.IdentityModel.Templates;
using AldaNex.Enterprise.Web;
using ServiceStack.Common.Web;
using ServiceStack.ServiceInterface;


namespace AldaNex.Enterprise.Connector.Services
{
    /// <summary>
    /// Oss  web security token service to issue OSS tokens
    /// </summary>
    public class IdentityProviderService : Service
    {
        /// <summary>
        /// Gets or sets the token service.
        /// </summary>
        /// <value>The token service.</value>
        public WebSecurityTokenService TokenService { get; set; }

        /// <summary>
        /// Gets the specified request.
        /// </summary>
        /// <param name="request">The request.</param>
        /// <returns></returns>
        [NoCacheResponseFilter]
        public object Get(WebSecurityTokenRequest request)
        {
            try
            {
                if (request == null)
                {
                    throw new ArgumentNullException("request");
                }
                // Accepts a missing content type or an HTML one. Any other content type gets 415
                // and no token is issued.
                if (string.IsNullOrEmpty(this.Request.ContentType) || ContentType.MatchesContentType(ContentType.Html, this.Request.ContentType))
                {
                    return new HttpResult(WebTokenResponse.GetHtmlPostForm(this.TokenService.Issue(request)), ContentType.Html);
                }
                else
                {
                    return new HttpError(HttpStatusCode.UnsupportedMediaType, "Unsupported Media Type");
                }
            }
            catch (Exception ex)
            {
                // Any failure, including a null request or an error from Issue, becomes status
                // MultipleChoices (300) carrying the exception message.
                return new HttpError(HttpStatusCode.MultipleChoices, ex.Message);
            }
        }

        /// <summary>
        /// Get's the health of the service
        /// </summary>
        /// <param name="request"></param>
        /// <returns></returns>
        [NoCacheResponseFilter]
        public object Options(WebSecurityTokenRequest request)
        {
            // The response body is just the current local time.
            return DateTime.Now;
        }

        [NoCacheResponseFilter]
        [AddHeader(ContentType = "image/png")]
        public object Get(ImageRequest request)
        {
            try
            {
                // A 1x1 bitmap is filled green and saved as PNG into a memory stream. The stream
                // is returned undisposed, while the Graphics object is disposed as the return
                // leaves the using block.
                Bitmap bitmap = new Bitmap(1, 1);
                using (Graphics graphics = Graphics.FromImage(bitmap))
                {
                    graphics.Clear(Color.Green);
                    MemoryStream stream = new MemoryStream();
                    bitmap.Save(stream, System.Drawing.Imaging.ImageFormat.Png);
                    return stream;
                }
            }
            catch (Exception ex)
            {
                return new HttpError(HttpStatusCode.MultipleChoices, ex.Message);
            }
        }
    }
}
