/*
 * Counts whole years from a birth date to a moment, giving one fewer when this year's birthday
 * hasn't arrived yet.
 */
namespace Dormetor.Domain;

public static class AgeVerification
{
    public static int ComputeAge(DateTime dateOfBirth, DateTimeOffset asOf)
    {
        var age = asOf.Year - dateOfBirth.Year;
        var birthdayThisYear = dateOfBirth.AddYears(age);
        if (asOf.DateTime < birthdayThisYear)
        {
            age -= 1;
        }

        return age;
    }
}
