namespace Unicorn.Maths
{
	using System;
	using UnityEngine;
	using Object = UnityEngine.Object;

	/// <summary>
	/// Base on the code from the 1998 game "Zelda: Ocarina of Time".
	/// http://www.youtube.com/watch?v=HhMH2YaI8EQ
	/// </summary>
	public class CriticallyDampedSpringFloat
	{

        #region Properties
        private float mValTo;

        private const float kQuadraticCoef = 0.48f;
        private const float kCubicCoef = 0.235f;

        public CriticallyDampedSpringFloat()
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
		public float Current { get; set; }

		/// <summary>
		/// Current velocity of the motion.
		/// </summary>
		public float SpringVelocity { get; set; }

        /// <summary>
        /// Target value
        /// </summary>
		public float Target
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
			float omega, t;
			float tmp, exp;

			// SmoothTime must be non-zero, or omega becomes infinite and Current turns into NaN.
			omega = 2 * (1 / SmoothTime);
			t = omega * frameTime;
			// The polynomial stands in for e^-t. For example, with SmoothTime 100 and frameTime 1,
			// omega is 0.02, t is 0.02 and exp is about 0.9802.
			exp = 1 / (1 + t + kQuadraticCoef * t * t + kCubicCoef * t * t * t);

			// This is the offset of the latest Current from the target.
			tmp = Current - mValTo;
			t = (SpringVelocity + tmp * omega) * frameTime;
			SpringVelocity = (SpringVelocity - t * omega) * exp;
			// Current equals mValTo plus a decaying offset, so it approaches the target without
			// overshooting it.
			Current = mValTo + (tmp + t) * exp;
		}
	}
}
