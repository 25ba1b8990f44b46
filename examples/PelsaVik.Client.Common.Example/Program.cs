// The 002 library's example: a view model with a required field and a change-tracked field,
// validated through ValidationWithChangeTracking. It prints the errors for the first value given
// for the required field, then, with the second value and the crew given, that the view model is
// valid and which changes were tracked.
using System.Collections;
using System.ComponentModel;
using System.ComponentModel.DataAnnotations;
using System.Runtime.CompilerServices;
using PelsaVik.Client.Common.Validation;

var inspection = new PoleInspection();
inspection.Validator.InitChangesTracking();

inspection.Pole = args.Length > 0 ? args[0] : "";
await inspection.Validator.ValidateAllAsync();
Print();

inspection.Pole = args.Length > 1 ? args[1] : "P-8";
inspection.Crew = args.Length > 2 ? int.Parse(args[2]) : 3;
await inspection.Validator.ValidateAllAsync();
Print();
foreach (var (name, value) in inspection.Validator.GetChanges())
{
    Console.WriteLine($"  changed: {name} = {value}");
}

void Print()
{
    var errors = inspection.GetErrors(nameof(PoleInspection.Pole))?.Cast<string>() ?? [];
    Console.WriteLine($"Pole \"{inspection.Pole}\": {(inspection.HasErrors ? "errors: " + string.Join("; ", errors) : "valid")}");
}

public class PoleInspection : INotifyPropertyChanged, INotifyDataErrorInfo
{
    private string _pole = "P-7";
    private int _crew = 2;

    public PoleInspection()
    {
        Validator = new ValidationWithChangeTracking<PoleInspection>(this);
    }

    public ValidationWithChangeTracking<PoleInspection> Validator { get; }

    [Required(ErrorMessage = "A pole is required")]
    public string Pole
    {
        get => _pole;
        set { _pole = value; OnPropertyChanged(); }
    }

    [ChangeTrackedProperty]
    public int Crew
    {
        get => _crew;
        set { _crew = value; OnPropertyChanged(); }
    }

    public event PropertyChangedEventHandler PropertyChanged;

    public event EventHandler<DataErrorsChangedEventArgs> ErrorsChanged
    {
        add => Validator.ErrorsChanged += value;
        remove => Validator.ErrorsChanged -= value;
    }

    public bool HasErrors => Validator.HasErrors;

    public IEnumerable GetErrors(string propertyName) => Validator.GetErrors(propertyName);

    private void OnPropertyChanged([CallerMemberName] string name = null) => PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(name));
}
