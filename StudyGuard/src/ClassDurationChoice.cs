/*
 * The study-length choice of a ComboBox. Its items are ClassDurationChoice values, one for each
 * ClassDuration preset (-1 = permanent), shown by ClassDuration.Label. A length that is not a
 * preset, set elsewhere, gets an item of its own, so the box shows and keeps it as it is.
 */
using System.Linq;
using System.Windows.Controls;

namespace StudyGuard
{
    public sealed class ClassDurationChoice
    {
        public int Value { get; private set; }

        private ClassDurationChoice(int value) { Value = value; }

        public override string ToString() { return ClassDuration.Label(Value); }

        public static ComboBox Create(int minutes, double width)
        {
            var box = new ComboBox { Width = width };
            foreach (int preset in ClassDuration.Presets) box.Items.Add(new ClassDurationChoice(preset));
            SetMinutes(box, minutes);
            return box;
        }

        /// <summary>
        /// The selected length, -1 for permanent; 45 (the default class length) while nothing is
        /// selected.
        /// </summary>
        public static int Minutes(ComboBox box)
        {
            var item = box.SelectedItem as ClassDurationChoice;
            return item == null ? 45 : item.Value;
        }

        /// <summary>
        /// Selects the item of that length, adding it before the longer ones when it is no preset;
        /// a length outside 1–720 that is not permanent selects the default 45 minutes.
        /// </summary>
        public static void SetMinutes(ComboBox box, int minutes)
        {
            if (minutes != ClassDuration.Permanent && (minutes < 1 || minutes > 720)) minutes = 45;
            var items = box.Items.OfType<ClassDurationChoice>().ToList();
            var item = items.FirstOrDefault(c => c.Value == minutes);
            if (item == null)
            {
                item = new ClassDurationChoice(minutes);
                var after = items.FirstOrDefault(c => c.Value > minutes || c.Value == ClassDuration.Permanent);
                box.Items.Insert(after == null ? box.Items.Count : box.Items.IndexOf(after), item);
            }
            box.SelectedItem = item;
        }
    }
}
