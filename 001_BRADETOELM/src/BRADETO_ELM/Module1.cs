internal class Module1
{
}
