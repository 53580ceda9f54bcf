namespace Isohelz3Data
{
    /// <summary>
    /// Random 64-bit terms that Board XORs into its key; Initialize fills them from a fixed seed, so
    /// every call gives the same terms.
    /// </summary>
    public static class ZobristHashing
    {
        private const int Seed = 3;

        public static ulong whiteToMove;

        //indexed by Board.currentTile; entry 9, the free move, stays zero
        public static ulong[] currentTile = new ulong[10];

        //indexed [colour - 1, tile * 9 + cell]
        public static ulong[,] pieceArray = new ulong[2, 81];

        //indexed [result % 3, tile]: 1 White, 2 Black, 0 Drawn
        public static ulong[,] tileArray = new ulong[3, 9];

        public static void Initialize()
        {
            System.Random random = new System.Random(Seed);

            whiteToMove = NextTerm(random);

            for (int tile = 0; tile < 9; tile++)
                currentTile[tile] = NextTerm(random);

            for (int colour = 0; colour < 2; colour++)
                for (int square = 0; square < 81; square++)
                    pieceArray[colour, square] = NextTerm(random);

            for (int result = 0; result < 3; result++)
                for (int tile = 0; tile < 9; tile++)
                    tileArray[result, tile] = NextTerm(random);
        }

        /// <summary>
        /// Builds the key from scratch by the rules Board keeps incrementally: pieces of a won tile
        /// leave the key, a drawn tile keeps them, and each decided tile adds its result term.
        /// </summary>
        public static ulong CalculateZobristKey(Board board)
        {
            ulong key = board.isPlayerWhite ? whiteToMove : 0;

            key ^= currentTile[board.currentTile];

            for (int tile = 0; tile < 9; tile++)
            {
                if (board.wonTile[tile] != GameState.None)
                    key ^= tileArray[(int)board.wonTile[tile] % 3, tile];

                if (board.wonTile[tile] == GameState.White || board.wonTile[tile] == GameState.Black)
                    continue;

                for (int cell = 0; cell < 9; cell++)
                {
                    if (board.pieces[tile, cell] != GameState.None)
                        key ^= pieceArray[(int)board.pieces[tile, cell] - 1, tile * 9 + cell];
                }
            }

            return key;
        }

        private static ulong NextTerm(System.Random random)
        {
            byte[] bytes = new byte[8];
            random.NextBytes(bytes);
            return System.BitConverter.ToUInt64(bytes, 0);
        }
    }
}
