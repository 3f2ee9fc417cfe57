using System;
using UnityEngine;

namespace Unicorn.Net
{
    class NetUtils
    {
        // Returns a random delay in seconds, below numRetries * numRetries * retryBaseMs milliseconds
        public static float CalculateRetryDelaySecs(int retryBaseMs, int numRetries)
        {
            // A new Random per call is seeded from the clock, so calls made very close together
            // can return the same delay.
            System.Random rng = new System.Random();
            int delayMs = rng.Next(numRetries * numRetries * retryBaseMs);
            return delayMs / 1000.0f;
        }
    }
}
