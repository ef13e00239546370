namespace CoinPressP2P
{
    public class GethPeers
    {
        /// <summary>
        /// A full enode URL; the center matches it exactly when removing duplicates.
        /// </summary>
        public string enode { get; set; }
    }
}
