namespace BelleLor.Classes.Threshhold
{
    public class clsThreshhold
    {
    }
}
