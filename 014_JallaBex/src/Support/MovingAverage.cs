/*
 * Averages values over a fixed ring of recent samples, where each new sample overwrites the oldest
 * once every slot is filled.
 */
namespace JallaBex.Support
{
    public class MovingAverage
    {
        private readonly Sample[] samples;
        private int currentIndex;

        public MovingAverage(int numSamples)
        {
            samples = new Sample[numSamples];
            for(int i = 0; i < numSamples; i++)
                samples[i] = new Sample();

            currentIndex = 0;
        }

        public void AddSample(double value, double weighting)
        {
            // currentIndex wraps to 0 after the last slot, so with 3 slots the fourth sample
            // replaces the first.
            samples[currentIndex++].Set(value, weighting);
            if(currentIndex >= samples.Length)
                currentIndex = 0;
        }

        /// <summary>
        /// Returns the sum of the values divided by the sum of the weights, counting only slots
        /// that have been set. For example, (10,1) and (20,1) give 30 / 2 = 15. Before any sample
        /// it computes 0.0 / 0.0, which is NaN.
        /// </summary>
        public double GetCurrentAverage()
        {
            double totalValue = 0.0;
            double totalWeight = 0.0;

            foreach(var s in samples)
            {
                if(s.IsValid)
                {
                    totalValue += s.Value;
                    totalWeight += s.Weighting;
                }
            }

            return totalValue / totalWeight;
        }

        private class Sample
        {
            /// <summary>
            /// Null fields mark slots that have never been set.
            /// </summary>
            private double? value;
            private double? weighting;

            public bool IsValid => value != null && weighting != null;
            public double Weighting => weighting.Value;
            public double Value => value.Value;

            public void Set(double value, double weighting)
            {
                this.weighting = weighting;
                this.value = value;
            }
        }
    }
}
