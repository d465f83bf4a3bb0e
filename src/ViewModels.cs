using System.ComponentModel;
using System.Windows.Media;

namespace PriveVel
{
    /// <summary>Pozycja listy klawiszy: klawisz i jego opis.</summary>
    public sealed class KeyChoice : INotifyPropertyChanged
    {
        private string _display;
        public event PropertyChangedEventHandler PropertyChanged;

        public string Key { get; set; }
        public string Display
        {
            get { return _display; }
            set { _display = value; PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(Display))); }
        }
    }

    /// <summary>Wiersz listy stworzeń na ekranie — odświeżany w miejscu co 200 ms.</summary>
    public sealed class CreatureRow : INotifyPropertyChanged
    {
        private string _name, _hpText, _distText;
        private Brush _nameBrush, _kindBrush, _hpBrush;
        private double _hpWidth;
        public event PropertyChangedEventHandler PropertyChanged;

        private void Set<T>(ref T field, T value, string name)
        {
            if (Equals(field, value)) return;
            field = value;
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(name));
        }

        public bool IsTarget { get; set; }
        public string Name { get { return _name; } set { Set(ref _name, value, nameof(Name)); } }
        public string HpText { get { return _hpText; } set { Set(ref _hpText, value, nameof(HpText)); } }
        public string DistText { get { return _distText; } set { Set(ref _distText, value, nameof(DistText)); } }
        public Brush NameBrush { get { return _nameBrush; } set { Set(ref _nameBrush, value, nameof(NameBrush)); } }
        public Brush KindBrush { get { return _kindBrush; } set { Set(ref _kindBrush, value, nameof(KindBrush)); } }
        public Brush HpBrush { get { return _hpBrush; } set { Set(ref _hpBrush, value, nameof(HpBrush)); } }
        public double HpWidth { get { return _hpWidth; } set { Set(ref _hpWidth, value, nameof(HpWidth)); } }
    }
}
