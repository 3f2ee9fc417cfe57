/*
 * Always reports iOS as the platform type, whatever device the code runs on.
 */
using System;
using Unicorn.Gateway.Api.Dto;

namespace Unicorn
{
    static class Platform
    {
        public static PlatformType Type { get { return PlatformType.iOS; } }
    }
}
