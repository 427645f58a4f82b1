namespace CynoRen.MemGuard
{
}
