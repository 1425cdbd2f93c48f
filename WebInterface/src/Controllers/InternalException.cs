/*
 * Defines an exception whose message is shown to clients, and a helper that turns it into a 400
 * Bad Request whose JSON body holds that message.
 */
using System;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Mvc;
using Newtonsoft.Json;
using static Lorrevio.CommonLib.Utils;

namespace WebInterface.Controllers
{
    public class InternalException : Exception
    {
        public InternalException (string message) : base(message) { }

    }


    public class InternalExceptionResponse : ControllerBase
    {
        /// <summary>
        /// Created on first use and then reused, because BadRequest is an instance method of
        /// ControllerBase.
        /// </summary>
        private static InternalExceptionResponse instance;
        public static IActionResult GetResponse(InternalException e)
        {
            if (instance == null)
            {
                instance = new InternalExceptionResponse();
            }

            return instance.BadRequest(new { Message = e.Message });
        }

    }
}
