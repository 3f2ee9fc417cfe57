namespace Unicorn.Maths
{
	using System;
	using UnityEngine;
	using Object = UnityEngine.Object;

	/// <summary>
	/// A vector specific version of the critically damped spring. Instead of a set you can query for the value.
	/// Based on the code from the 1998 game "Zelda: Ocarina of Time".
	/// http://www.youtube.com/watch?v=HhMH2YaI8EQ
	/// </summary>
	public class CriticallyDampedSpringVector
	{

        #region Properties
        /// <summary>
        /// Starts at zero, so Updates before any Target set pull Current toward zero.
        /// </summary>
		private Vector3 mValTo = Vector3.zero;

        private const float kQuadraticCoef = 0.48f;
        private const float kCubicCoef = 0.235f;

        public CriticallyDampedSpringVector()
		{
			// This default is in the same time units as frameTime.
			SmoothTime = 100f;
		}

		/// <summary>
		/// Approximate time to reach the target.
		/// </summary>
		public float SmoothTime { get; set; }

		/// <summary>
		/// Current value
		/// </summary>
		public Vector3 Current { get; set; }

		/// <summary>
		/// Current velocity of the motion.
		/// </summary>
		public Vector3 SpringVelocity { get; set; }

        /// <summary>
        /// Target value
        /// </summary>
		public Vector3 Target
        {
			get { return mValTo; }
			set
			{
				// The motion is measured from the latest Current on each Update, so Current may
				// be placed directly before or after setting Target.
                mValTo = value;
			}
		}
        #endregion Properties

        /// <summary>
        /// Call this once every frame update as many times as necessary if using a higher framerate than delta time.
        /// Delta time can also be set to 0.5, 0.25 or such to run at slow motion.
        /// </summary>
        /// <param name="frameTime">
		/// Rate of update, delta time.
		/// </param>
		public void Update(float frameTime)
		{
			float omega, t, exp;
			Vector3 tmp, change;

			// SmoothTime must be non-zero, or omega becomes infinite and every component of
			// Current becomes NaN.
			omega = 2 * (1 / SmoothTime);
			t = omega * frameTime;
			// exp approximates e^-t and is shared by all three axes. For example, with SmoothTime
			// 100 and frameTime 1, exp is about 0.9802.
			exp = 1 / (1 + t + kQuadraticCoef * t * t + kCubicCoef * t * t * t);

			// This is the offset of Current from the target, so each axis is damped
			// independently with the same scalar factors.
			tmp = Current - mValTo;
			change = (SpringVelocity + tmp * omega ) * frameTime;
			SpringVelocity = (SpringVelocity - change * omega) * exp;
			// The result is the target plus a shrinking offset, so each axis approaches the target
			// without overshooting it.
			Current = mValTo + ( tmp + change) * exp;
		}
	}
}
