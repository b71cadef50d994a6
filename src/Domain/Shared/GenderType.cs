/*
 * Gender of a FireMen row; Male has value 0 and Female 1.
 */
namespace Domain.Shared
{
    public enum GenderType
    {
        Male,
        Female
    }
}
