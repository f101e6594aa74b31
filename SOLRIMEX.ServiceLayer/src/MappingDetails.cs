using System.Collections.Generic;
using System;

namespace SOLRIMEX.ServiceLayer
{
    // Contains the mapping the symbols in the symbol list with their respective values and fields in the field list with their respective indexes.
    public class MappingDetails
    {
        /// <summary>
        /// Every symbol is kept, duplicates included, each paired with its own index, so one symbol
        /// can appear at several positions.
        /// </summary>
        public List<Tuple<string, int>> SymbolPositions { get; private set; }
        public Dictionary<string, int> FieldPositions { get; private set; }

        public MappingDetails(List<string> symbolList, List<string> fieldList)
        {
            SymbolPositions = new List<Tuple<string, int>>();
            for (int i = 0; i < symbolList.Count; i++)
            {
                SymbolPositions.Add(Tuple.Create(symbolList[i], i));
            }

            // Field keys are lowercased and only the first occurrence is kept. For
            // ["Bid","bid","Ask"] this gives bid→0 and ask→2, so the indexes can skip numbers.
            FieldPositions = new Dictionary<string, int>();
            for (int i = 0; i < fieldList.Count; i++)
            {
                if (!FieldPositions.ContainsKey(fieldList[i].ToLower()))
                {
                    FieldPositions.Add(fieldList[i].ToLower(), i);
                }
            }
        }
    }
}
