namespace Civ_1_5_Remastered.Foundation.Randomness
{
    /// <summary>
    /// The game's dice: a linear congruential generator of its own, so one seed gives the same
    /// draws on every run and every machine.
    /// </summary>
    public class RandomGenerator
    {
        private uint state;

        public RandomGenerator(uint seed)
        {
            this.state = seed;
        }

        /// <summary>
        /// A value from 0 to limit - 1; 0 when limit is 0 or less.
        /// </summary>
        public int DrawInteger(int limit)
        {
            this.state = this.state * 22695477 + 1;
            int draw = (int)((this.state >> 16) & 0x7FFF);
            return limit <= 0 ? 0 : draw % limit;
        }
    }
}
