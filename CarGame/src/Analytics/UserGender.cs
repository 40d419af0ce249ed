/*
 * User gender values; None is zero and so is the enum's default.
 */
namespace Analytics
{
    public enum UserGender
    {
        None,
        Male,
        Female,
    }
}
