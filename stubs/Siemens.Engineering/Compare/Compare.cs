// Stand-in for the host program's API (Siemens.Engineering), written from the project's own callers.
// Holds compare results: a tree of elements pairing the objects of two models (offline and online copy).
using System;
using System.Globalization;
using System.Linq;
using Siemens.Engineering.Online;

namespace Siemens.Engineering.Compare
{
    public enum CompareResultState
    {
        ObjectsIdentical,
        ObjectsDifferent,
        LeftMissing,
        RightMissing,
        FolderContentsDifferent
    }

    public class CompareResult : EngineeringObject
    {
        internal CompareResult()
        {
        }

        /// <summary>
        /// Compares offline software (left) with the copy last downloaded to its device item (right, see
        /// Online.OnlineDevice); when nothing was downloaded, every part of the offline software is RightMissing.
        /// </summary>
        internal CompareResult(EngineeringObject offline)
        {
            var online = offline.Parent is EngineeringObject deviceItem ? OnlineDevice.DownloadedSoftware(deviceItem) : null;
            if (online == null)
            {
                online = (EngineeringObject)Activator.CreateInstance(offline.GetType(), true);
                online.NameValue = offline.NameValue;
            }
            Fill(RootElement, offline, online, offline.NameValue ?? string.Empty, online.NameValue ?? string.Empty);
        }

        public CompareResultElement RootElement => Child<CompareResultElement>("RootElement");

        private static bool Fill(CompareResultElement element, EngineeringObject left, EngineeringObject right, string leftName, string rightName)
        {
            element.Attributes["LeftName"] = left == null ? string.Empty : leftName;
            element.Attributes["RightName"] = right == null ? string.Empty : rightName;
            if (left == null || right == null)
            {
                element.Attributes["ComparisonResult"] = left == null ? CompareResultState.LeftMissing : CompareResultState.RightMissing;
                return true;
            }
            var leftParts = ModelPath.Parts(left).Where(part => ModelPath.IsContent(part.Value.GetType())).ToList();
            var rightParts = ModelPath.Parts(right).Where(part => ModelPath.IsContent(part.Value.GetType())).ToDictionary(part => part.Key, part => part.Value);
            var contentsDiffer = false;
            foreach (var part in leftParts)
            {
                rightParts.TryGetValue(part.Key, out var other);
                rightParts.Remove(part.Key);
                var name = part.Value.NameValue ?? part.Key;
                contentsDiffer |= Fill(element.Elements.Append(), part.Value, other, name, name);
            }
            foreach (var part in rightParts)
            {
                var name = part.Value.NameValue ?? part.Key;
                contentsDiffer |= Fill(element.Elements.Append(), null, part.Value, name, name);
            }
            var differs = AttributesDiffer(left, right);
            element.Attributes["ComparisonResult"] = differs ? CompareResultState.ObjectsDifferent
                : contentsDiffer ? CompareResultState.FolderContentsDifferent
                : CompareResultState.ObjectsIdentical;
            return differs || contentsDiffer;
        }

        private static bool AttributesDiffer(EngineeringObject left, EngineeringObject right)
        {
            if (left.GetType() != right.GetType())
            {
                return true;
            }
            var names = left.Attributes.Keys.Union(right.Attributes.Keys);
            return names.Any(name => Text(left.Get<object>(name)) != Text(right.Get<object>(name)));
        }

        private static string Text(object value)
        {
            switch (value)
            {
                case null:
                    return null;
                case byte[] bytes:
                    return Convert.ToBase64String(bytes);
                case IFormattable formattable:
                    return formattable.ToString(null, CultureInfo.InvariantCulture);
                default:
                    return value.ToString();
            }
        }
    }

    public class CompareResultElement : EngineeringObject
    {
        internal CompareResultElement()
        {
            Attributes["LeftName"] = string.Empty;
            Attributes["RightName"] = string.Empty;
            Attributes["ComparisonResult"] = CompareResultState.ObjectsIdentical;
        }

        public string LeftName => Get<string>("LeftName");

        public string RightName => Get<string>("RightName");

        public CompareResultState ComparisonResult => Get<CompareResultState>("ComparisonResult");

        public CompareResultElementComposition Elements => Composition<CompareResultElementComposition>("Elements");
    }

    public class CompareResultElementComposition : Composition<CompareResultElement>
    {
        internal CompareResultElementComposition()
        {
        }

        internal CompareResultElement Append()
        {
            return Add(new CompareResultElement());
        }
    }
}
