using Jotunn.Managers;
using UnityEngine;

namespace CorewoodFortified
{
    internal interface ITrapTargets
    {
        bool Springs(Character character);
    }
}
