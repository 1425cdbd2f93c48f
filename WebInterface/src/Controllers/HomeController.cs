/*
 * Reports a status summary at GET api/Home/status, built from the in-memory event queue length and
 * the count returned by the central controller.
 */
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Mvc;
using Newtonsoft.Json;
using Lorrevio.CommonLib;
using Lorrevio.Database;

namespace WebInterface.Controllers
{

    [Route("api/[controller]")]
    [ApiController]
    [Authorize("Bearer")]
    [Produces("application/json")]
    public class HomeController : Controller
    {
        [HttpGet("status")]
        public IActionResult Get()
        {
            int eventQueueCount = WebInterface.EventQueue.Count;
            int eventsCount = CentralController.GetCount();

            // This is the difference of the two counts; for example, a count of 10 with 3 queued
            // gives pendingModules of 7.
            int progress = eventsCount - eventQueueCount;
            int messageQueueCount = WebInterface.EventQueue.Count;

            var returnValue = new
            {
                activeModules = eventQueueCount,
                totalModules = eventsCount,
                pendingModules = progress,
                pendingMessages = messageQueueCount
            };

            return Ok(returnValue);
        }
    }
}
