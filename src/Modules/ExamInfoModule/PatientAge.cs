using System;
using System.ComponentModel;

namespace Alsaren.Modules.ExamInfoModule
{
    public enum AgeUnits
    {
        Year,
        YearMonth,
        MonthWeek,
        WeekDay
    }

    /// <summary>
    /// The text keys of the age units.
    /// </summary>
    public static class AgeUtilities
    {
        public const string UnitAgeYears = "UnitAgeYears";
        public const string UnitAgeMonths = "UnitAgeMonths";
        public const string UnitAgeWeeks = "UnitAgeWeeks";
        public const string UnitAgeDays = "UnitAgeDays";

        /// <summary>
        /// The age on a day, in the units that suit it: years from two years on, years and months
        /// from one year, months and weeks from one month, weeks and days below that.
        /// </summary>
        public static PatientAge GetAge(DateTime birthDay, DateTime today)
        {
            var months = (today.Year - birthDay.Year) * 12 + today.Month - birthDay.Month - (today.Day < birthDay.Day ? 1 : 0);
            if (months >= 24)
            {
                return new PatientAge(AgeUnits.Year, months / 12, 0);
            }

            if (months >= 12)
            {
                return new PatientAge(AgeUnits.YearMonth, months / 12, months % 12);
            }

            if (months >= 1)
            {
                var days = (today - birthDay.AddMonths(months)).Days;
                return new PatientAge(AgeUnits.MonthWeek, months, days / 7);
            }

            var totalDays = Math.Max(0, (today - birthDay).Days);
            return new PatientAge(AgeUnits.WeekDay, totalDays / 7, totalDays % 7);
        }
    }

    public class PatientAge
    {
        public PatientAge(AgeUnits unit, int primary, int secondary)
        {
            Unit = unit;
            Primary = primary;
            Secondary = secondary;
        }

        public AgeUnits Unit { get; }

        public int Primary { get; }

        public int Secondary { get; }
    }

    public enum AnimalSpecies
    {
        [Description("Canine")]
        Dog,
        [Description("Feline")]
        Cat,
        [Description("Equine")]
        Horse,
        [Description("Other")]
        Other
    }

    public interface IAnimalDetail
    {
        string Owner { get; }

        AnimalSpecies Species { get; }

        string Breed { get; }
    }
}
