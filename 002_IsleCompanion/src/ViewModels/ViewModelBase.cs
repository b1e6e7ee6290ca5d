/*
 * Gives every view model the toolkit's change-notification support through one shared base.
 */
using CommunityToolkit.Mvvm.ComponentModel;

namespace IsleCompanion.ViewModels;

public abstract class ViewModelBase : ObservableObject;
