/*
 * Supplies two attached appearance properties and a visual state manager that can turn animated
 * state changes into instant ones. CornerRadius defaults to 12. MotionEnabled defaults to true and
 * is inherited, so setting it on a container applies it to every descendant that does not set its
 * own value.
 */
namespace TelnoNo.Windows;

using System.Windows;

public sealed class ControlAppearance : VisualStateManager
{
    public static readonly DependencyProperty CornerRadiusProperty = DependencyProperty.RegisterAttached(
        "CornerRadius", typeof(CornerRadius), typeof(ControlAppearance), new PropertyMetadata(new CornerRadius(12)));
    public static readonly DependencyProperty MotionEnabledProperty = DependencyProperty.RegisterAttached(
        "MotionEnabled", typeof(bool), typeof(ControlAppearance), new FrameworkPropertyMetadata(true, FrameworkPropertyMetadataOptions.Inherits));

    public static CornerRadius GetCornerRadius(DependencyObject target) => (CornerRadius)target.GetValue(CornerRadiusProperty);
    public static void SetCornerRadius(DependencyObject target, CornerRadius value) => target.SetValue(CornerRadiusProperty, value);
    public static bool GetMotionEnabled(DependencyObject target) => (bool)target.GetValue(MotionEnabledProperty);
    public static void SetMotionEnabled(DependencyObject target, bool value) => target.SetValue(MotionEnabledProperty, value);

    /// <summary>
    /// Returns false without switching when the group or the state is null. Otherwise the base
    /// switches state, but transitions only run when the caller asked for them, the control's
    /// MotionEnabled is true and Windows client-area animation is on; if any one is false, the
    /// change happens instantly.
    /// </summary>
    protected override bool GoToStateCore(FrameworkElement control, FrameworkElement root, string stateName, VisualStateGroup? group, VisualState? state, bool useTransitions) =>
        state is not null && group is not null && base.GoToStateCore(control, root, stateName, group, state, useTransitions && GetMotionEnabled(control) && SystemParameters.ClientAreaAnimation);
}
