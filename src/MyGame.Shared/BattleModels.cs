/*
 * A battle squad of one unit type, with its count, combat stats and a slot that is -1 by default.
 */
namespace MyGame.Shared;

public class Squad
{
    public int Type;
    public string Name;
    public double Count;
    public double Atk;
    public double Def;
    public double Hp;
    public int Slot = -1;

    public Squad()
    {
    }
}
