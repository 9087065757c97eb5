/*
 * Internal interface with one method that returns a bool for a Character.
 */
namespace CorewoodFortified
{
    internal interface ITrapTargets
    {
        bool Springs(Character character);
    }
}
