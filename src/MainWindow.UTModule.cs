namespace MiniVectorDraw
{
    public partial class UTModule
    {
    }
}
