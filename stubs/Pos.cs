// Plain stand-in of the POS host (namespaces Zalrotor.Pos.*): the main view model, the command base
// and the host's dialogs in console form, only as far as the extension calls them. No WPF type is
// named here, since Mono cannot load one.
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using Zalrotor.Core.Interfaces;
using Zalrotor.Core.Services;
using Zalrotor.Core.Transactions;
using Zalrotor.Pos.ViewModel;

namespace Zalrotor.Pos
{
    public static class PosContext
    {
        public static int BranchId { get; set; }
    }
}

namespace Zalrotor.Pos.Commands
{
    public abstract class BaseCommand : IDisposable
    {
        public enum CommandScopes
        {
            MainViewModel
        }

        /// <summary>
        /// The button's own background, restored when a command resets it.
        /// </summary>
        protected object _origBackground;

        protected BaseCommand(CommandScopes scope, MainViewModel viewModel)
        {
            ViewModel = viewModel;
        }

        public MainViewModel ViewModel { get; }
        public string Title { get; set; }
        public object Background { get; set; }

        /// <summary>
        /// Run by the host when the command's button is pressed.
        /// </summary>
        public void Execute(object parameter) => ExecuteCore(parameter);
        public abstract void ExecuteCore(object parameter);

        public void Dispose() => DisposeCore();
        public virtual void DisposeCore()
        {
        }
    }
}

namespace Zalrotor.Pos.ViewModel
{
    public class MainViewModel
    {
        public PosTransaction CurrentTransaction { get; set; } = new PosTransaction();

        /// <summary>
        /// Raised before the current sale is saved; setting Cancel keeps it from being saved.
        /// </summary>
        public event Action<PosTransaction, CancelEventArgs> OnBeforeTransactionExecuted;
#pragma warning disable CS0067 // raised by the host when a new sale starts, which goes through WPF code
        public event Action<PosTransaction> OnNewTransaction;
#pragma warning restore CS0067

        /// <summary>
        /// Finishes the current sale: true when it was saved.
        /// </summary>
        public bool FinishTransaction()
        {
            var cancelEventArgs = new CancelEventArgs();
            OnBeforeTransactionExecuted?.Invoke(CurrentTransaction, cancelEventArgs);
            if (cancelEventArgs.Cancel)
            {
                return false;
            }
            using (var transactionService = new TransactionService())
            {
                transactionService.Add(CurrentTransaction);
            }
            return true;
        }
    }

    /// <summary>
    /// The host's selection list in console form: reads the search text, lists the hits and reads
    /// the chosen Id; empty or unknown input chooses nothing.
    /// </summary>
    public static class SelectionListViewModel<T> where T : class, IDisplayable
    {
        public static T GetUserSelection(string title, ISearchableService<T> service)
        {
            Console.WriteLine(title);
            var found = service.Search(Console.ReadLine() ?? "");
            var items = new List<T>();
            if (found.Error != null)
            {
                Console.WriteLine(found.Error.Message);
            }
            else
            {
                items = service.GetPagedResults(found.Result.AsQueryable(), null, 1, int.MaxValue).Result.ToList();
            }
            foreach (var item in items)
            {
                Console.WriteLine($"{item.Id}: {item.Title} {item.Description}");
            }
            int id;
            return int.TryParse(Console.ReadLine(), out id) ? items.FirstOrDefault(x => x.Id == id) : null;
        }
    }

    public static class MessageBoxViewModel
    {
        public static void Show(string text) => Show(null, text, false);

        /// <summary>
        /// With yesNo, reads y or n and returns true for y.
        /// </summary>
        public static bool Show(string caption, string text, bool yesNo)
        {
            Console.WriteLine(caption == null ? text : $"{caption}: {text}");
            return yesNo && Console.ReadLine()?.Trim().ToLower() == "y";
        }
    }
}
