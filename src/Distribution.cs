/// <summary>
/// Factories for random distributions. Their values may be drawn from any thread.
/// </summary>
public static class Distribution {
	public static IRandomDistribution<float> Normal(float mean, float stdDev) {
		return new NormalDistribution(mean, stdDev);
	}

	private class NormalDistribution : IRandomDistribution<float> {
		private readonly float mean;
		private readonly float stdDev;

		public NormalDistribution(float mean, float stdDev) {
			this.mean = mean;
			this.stdDev = stdDev;
		}

		public float GetNext() {
			return NumericUtils.ThreadSafeRandomNormallyDistributed(mean, stdDev);
		}
	}
}
