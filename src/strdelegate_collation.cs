/*
 * Delegate type for collation callbacks comparing two strings, given caller-supplied user data.
 */
namespace System.Data.SQLiteCipher
{
    public delegate int strdelegate_collation (
        object user_data,
        string s1,
        string s2);
}
