/*
 * Response shapes: a short token carrying one access GUID, and an empty error type.
 */
using System;

namespace Garvifen.BusinessObjects.KioskApi.Contracts.Responses.Client
{
    public class ShortToken
    {
        public Guid AccessToken { get; set; }
    }

    public class ErrorResponse
    {
    }
}
