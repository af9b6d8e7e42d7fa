/*
 * Loads and saves a differences document through streams and reports how many changes it holds.
 */
using System.IO;

namespace Oblerio.Dali.DaliDifferencesFile
{
    public interface IDaliDifferencesFile
    {
        void Load(Stream diffFile);

        void Save(Stream diffOutput); 

        int TotalChangeCount { get; }
    }
}
