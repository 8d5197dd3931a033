/*
 * Declares an empty public class with no members in the InputBox namespace.
 */
namespace InputBox
{
    public class InputBoxStub
    {
    }
}
