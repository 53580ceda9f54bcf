using UnityEngine;

namespace Isohelz3Data
{
    //Struct for Move data
    public struct Move
    {
        /// <summary>
        /// 511 sets all nine low bits, tile 15 and cell 15, which no real move can hold.
        /// </summary>
        public const ushort InvalidMoveValue = 511;

        //unsigned short of 2 bytes, holding the position of the move within a 9 by 9 grid;
        public ushort value;

        private const ushort cellMask = 0b0000000000001111;
        private const ushort tileMask = 0b0000000011110000;
        private const ushort freeMoveMask = 0b0000000100000000;

        //constructor to construct move using the tile, cell and freeMove to get the byte value
        public Move(int tile, int cell, bool freeMove)
        {
            // Bits 0 to 3 hold the cell, 4 to 7 the tile, bit 8 the free-move flag; tile 2 cell 5
            // free is 256 + 32 + 5 = 293.
            value = (ushort)(((freeMove) ? 1 : 0) << 8 | tile << 4 | cell);
        }

        //Move functions

        //gets whether current value is an invalid move
        public bool IsInvalidMove()
        {
            return value == InvalidMoveValue;
        }
        //get cell value of the move
        public int GetCell()
        {
            return value & cellMask;
        }
        //get tile value of the move
        public int GetTile()
        {
            return (value & tileMask) >> 4;
        }
        //get free move value of the move
        public bool GetFreeMove()
        {
            return ((value & freeMoveMask) >> 8) == 1;
        }


        //Static functions

        public static bool SameMove(Move a, Move b)
        {
            // The free-move flag counts, so the same square played free and sent compare unequal.
            return a.value == b.value;
        }
    }
}
