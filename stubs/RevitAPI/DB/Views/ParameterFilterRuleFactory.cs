// Stand-in for the Revit API (not the real Autodesk assembly): written from the calls in this repository only.
namespace Autodesk.Revit.DB
{
    /// <summary>A "not" rule is the inverse of its positive rule.</summary>
    public static class ParameterFilterRuleFactory
    {
        public static FilterRule CreateEqualsRule(ElementId parameter, string value, bool caseSensitive) =>
            new FilterStringRule(parameter, new FilterStringEquals(), value, caseSensitive);

        public static FilterRule CreateEqualsRule(ElementId parameter, int value) =>
            new FilterIntegerRule(parameter, new FilterNumericEquals(), value);

        public static FilterRule CreateEqualsRule(ElementId parameter, double value, double epsilon) =>
            new FilterDoubleRule(parameter, new FilterNumericEquals(), value, epsilon);

        public static FilterRule CreateEqualsRule(ElementId parameter, ElementId value) =>
            new FilterElementIdRule(parameter, new FilterNumericEquals(), value);

        public static FilterRule CreateNotEqualsRule(ElementId parameter, string value, bool caseSensitive) =>
            new FilterInverseRule(new FilterStringRule(parameter, new FilterStringEquals(), value, caseSensitive));

        public static FilterRule CreateNotEqualsRule(ElementId parameter, int value) =>
            new FilterInverseRule(new FilterIntegerRule(parameter, new FilterNumericEquals(), value));

        public static FilterRule CreateNotEqualsRule(ElementId parameter, double value, double epsilon) =>
            new FilterInverseRule(new FilterDoubleRule(parameter, new FilterNumericEquals(), value, epsilon));

        public static FilterRule CreateNotEqualsRule(ElementId parameter, ElementId value) =>
            new FilterInverseRule(new FilterElementIdRule(parameter, new FilterNumericEquals(), value));

        public static FilterRule CreateGreaterRule(ElementId parameter, string value, bool caseSensitive) =>
            new FilterStringRule(parameter, new FilterStringGreater(), value, caseSensitive);

        public static FilterRule CreateGreaterRule(ElementId parameter, int value) =>
            new FilterIntegerRule(parameter, new FilterNumericGreater(), value);

        public static FilterRule CreateGreaterRule(ElementId parameter, double value, double epsilon) =>
            new FilterDoubleRule(parameter, new FilterNumericGreater(), value, epsilon);

        public static FilterRule CreateGreaterRule(ElementId parameter, ElementId value) =>
            new FilterElementIdRule(parameter, new FilterNumericGreater(), value);

        public static FilterRule CreateGreaterOrEqualRule(ElementId parameter, string value, bool caseSensitive) =>
            new FilterStringRule(parameter, new FilterStringGreaterOrEqual(), value, caseSensitive);

        public static FilterRule CreateGreaterOrEqualRule(ElementId parameter, int value) =>
            new FilterIntegerRule(parameter, new FilterNumericGreaterOrEqual(), value);

        public static FilterRule CreateGreaterOrEqualRule(ElementId parameter, double value, double epsilon) =>
            new FilterDoubleRule(parameter, new FilterNumericGreaterOrEqual(), value, epsilon);

        public static FilterRule CreateGreaterOrEqualRule(ElementId parameter, ElementId value) =>
            new FilterElementIdRule(parameter, new FilterNumericGreaterOrEqual(), value);

        public static FilterRule CreateLessRule(ElementId parameter, string value, bool caseSensitive) =>
            new FilterStringRule(parameter, new FilterStringLess(), value, caseSensitive);

        public static FilterRule CreateLessRule(ElementId parameter, int value) =>
            new FilterIntegerRule(parameter, new FilterNumericLess(), value);

        public static FilterRule CreateLessRule(ElementId parameter, double value, double epsilon) =>
            new FilterDoubleRule(parameter, new FilterNumericLess(), value, epsilon);

        public static FilterRule CreateLessRule(ElementId parameter, ElementId value) =>
            new FilterElementIdRule(parameter, new FilterNumericLess(), value);

        public static FilterRule CreateLessOrEqualRule(ElementId parameter, string value, bool caseSensitive) =>
            new FilterStringRule(parameter, new FilterStringLessOrEqual(), value, caseSensitive);

        public static FilterRule CreateLessOrEqualRule(ElementId parameter, int value) =>
            new FilterIntegerRule(parameter, new FilterNumericLessOrEqual(), value);

        public static FilterRule CreateLessOrEqualRule(ElementId parameter, double value, double epsilon) =>
            new FilterDoubleRule(parameter, new FilterNumericLessOrEqual(), value, epsilon);

        public static FilterRule CreateLessOrEqualRule(ElementId parameter, ElementId value) =>
            new FilterElementIdRule(parameter, new FilterNumericLessOrEqual(), value);

        public static FilterRule CreateContainsRule(ElementId parameter, string value, bool caseSensitive) =>
            new FilterStringRule(parameter, new FilterStringContains(), value, caseSensitive);

        public static FilterRule CreateNotContainsRule(ElementId parameter, string value, bool caseSensitive) =>
            new FilterInverseRule(new FilterStringRule(parameter, new FilterStringContains(), value, caseSensitive));

        public static FilterRule CreateBeginsWithRule(ElementId parameter, string value, bool caseSensitive) =>
            new FilterStringRule(parameter, new FilterStringBeginsWith(), value, caseSensitive);

        public static FilterRule CreateNotBeginsWithRule(ElementId parameter, string value, bool caseSensitive) =>
            new FilterInverseRule(new FilterStringRule(parameter, new FilterStringBeginsWith(), value, caseSensitive));

        public static FilterRule CreateEndsWithRule(ElementId parameter, string value, bool caseSensitive) =>
            new FilterStringRule(parameter, new FilterStringEndsWith(), value, caseSensitive);

        public static FilterRule CreateNotEndsWithRule(ElementId parameter, string value, bool caseSensitive) =>
            new FilterInverseRule(new FilterStringRule(parameter, new FilterStringEndsWith(), value, caseSensitive));
    }
}
