/*
 * One riddle's text, its answer options, a Correct number and a lore flag.
 */
namespace GoodTidings
{
    internal sealed class Riddle
    {
        public string Text;
        public string[] Answers;
        public int Correct;
        public bool IsLore;
    }
}
