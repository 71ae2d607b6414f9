/*
 * Minimal API controller with a fixed status reply and an echo route.
 */
using Microsoft.AspNetCore.Mvc;

namespace ValmeTra.Controllers
{
    [ApiController]
    [Route("[controller]")]
    public class DashboardController : ControllerBase
    {
        [HttpGet]
        public ActionResult Get()
        {
            return Ok("Ok");
        }

        /// <summary>
        /// The leading slash makes this route absolute, so it is not under /Dashboard. If the id is
        /// omitted, null is returned.
        /// </summary>
        [HttpGet("/test/{id?}")]
        public string GetByName(string id)
        {
            return id;
        }
    }
}
