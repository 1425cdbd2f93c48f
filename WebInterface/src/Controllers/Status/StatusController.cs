/*
 * Returns the software status singleton to callers with a valid JWT. At most about once every 30
 * seconds, it first calls CentralController.GetStatusVersionFWCentrais.
 */
using System;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Mvc;
using Lorrevio.CommonLib;
using Lorrevio.Database;

namespace WebInterface.Controllers.Status
{
    [Route("api/[controller]")]
    [ApiController]
    [Authorize(Microsoft.AspNetCore.Authentication.JwtBearer.JwtBearerDefaults.AuthenticationScheme)]
    [Produces("application/json")]
    public class StatusController : Controller
    {
        /// <summary>
        /// This holds seconds since the Unix epoch plus 30. Because it is static, every request
        /// shares it, and the first call runs only after 30 seconds have passed since the class was
        /// initialized.
        /// </summary>
        private static long timeStampCheckFWVersion = Convert.ToInt64(DateTime.Now.Subtract(new DateTime(1970, 1, 1, 0, 0, 0)).TotalSeconds)+30;
        
        [HttpGet]
        public IActionResult Get()
        {
            long timeStampNow = Convert.ToInt64(DateTime.Now.Subtract(new DateTime(1970, 1, 1, 0, 0, 0)).TotalSeconds);
            // For example, if the next check is at 1030, a request at 1000 does nothing. A request
            // at 1031 runs the call and moves the next check to 1061.
            if (timeStampNow > timeStampCheckFWVersion)
            {
                CentralController.GetStatusVersionFWCentrais();
                timeStampCheckFWVersion = timeStampNow + (30);
            }

            return Ok(CommonLib.Models.SoftwareStatus.GetInstance());
        }
    }
}
