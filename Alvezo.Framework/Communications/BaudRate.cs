using System;

namespace Alvezo.Framework.Communications
{
    public class BaudRate
    {
        public BaudRate(int rate)
        {
            this.Rate = rate;
        }

        public int Rate { get; }

        // The connection view lists baud rates by their number.
        public override string ToString()
        {
            return this.Rate.ToString();
        }
    }
}
