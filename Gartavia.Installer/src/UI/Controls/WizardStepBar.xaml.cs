/*
 * Draws a five-stage wizard progress bar from the CurrentStep dependency property. Setting the
 * property, in code or through binding, runs OnCurrentStepChanged. That callback hands the step to
 * UpdateStepVisuals, which maps it to a 1-based stage index. It then repaints five numbered
 * indicators and the four connector lines between them. Stages up to and including the active one
 * are drawn as reached, and later ones are muted.
 */
using System.Windows;
using System.Windows.Controls;
using Gartavia.Installer.Core.State;

namespace Gartavia.Installer.UI.Controls
{
    /// <summary>
    /// Barra superior fixa do Wizard do Gartavia que sinaliza em qual etapa o usuário
    /// se encontra, prevenindo que ele se ache vagando sem orientação.
    /// </summary>
    public partial class WizardStepBar : UserControl
    {
        /// <summary>
        /// The default is Welcome. The callback fires only when the value changes, so the default
        /// alone does not trigger a repaint, and the XAML's initial appearance stays until a
        /// different step is set.
        /// </summary>
        public static readonly DependencyProperty CurrentStepProperty =
            DependencyProperty.Register(
                nameof(CurrentStep),
                typeof(InstallerStep),
                typeof(WizardStepBar),
                new PropertyMetadata(InstallerStep.Welcome, OnCurrentStepChanged));

        public InstallerStep CurrentStep
        {
            get => (InstallerStep)GetValue(CurrentStepProperty);
            set => SetValue(CurrentStepProperty, value);
        }

        public WizardStepBar()
        {
            InitializeComponent();
        }

        private static void OnCurrentStepChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
        {
            // The type checks keep the callback from acting on any other owner or on a value that
            // is not an InstallerStep.
            if (d is WizardStepBar bar && e.NewValue is InstallerStep step)
            {
                bar.UpdateStepVisuals(step);
            }
        }

        /// <summary>
        /// Atualiza o visual da barra com base na etapa ativa selecionada.
        /// </summary>
        public void UpdateStepVisuals(InstallerStep step)
        {
            // Several wizard steps share a stage: Location, Components and Shortcuts all light
            // stage 3, and Installing and Complete both light stage 5. Any other value goes back
            // to stage 1.
            var activeIndex = step switch
            {
                InstallerStep.Welcome => 1,
                InstallerStep.SystemCheck => 2,
                InstallerStep.Location or
                InstallerStep.Components or
                InstallerStep.Shortcuts => 3,
                InstallerStep.Summary => 4,
                InstallerStep.Installing or InstallerStep.Complete => 5,
                _ => 1
            };

            // Each call compares its own stage with activeIndex. With activeIndex 3, indicators
            // 1–3 are marked reached and 4–5 pending.
            UpdateIndicator(Step1Indicator, Step1Text, 1, activeIndex);
            UpdateIndicator(Step2Indicator, Step2Text, 2, activeIndex);
            UpdateIndicator(Step3Indicator, Step3Text, 3, activeIndex);
            UpdateIndicator(Step4Indicator, Step4Text, 4, activeIndex);
            UpdateIndicator(Step5Indicator, Step5Text, 5, activeIndex);

            var primaryBrush = (System.Windows.Media.Brush)FindResource("BrushPrimary");
            var lightBorderBrush = (System.Windows.Media.Brush)FindResource("BrushBorderLight");

            // Line n joins stage n and stage n+1 and is filled once stage n+1 is active. With
            // activeIndex 3, Line1 and Line2 use the primary brush while Line3 and Line4 stay
            // light.
            Line1.Fill = activeIndex > 1 ? primaryBrush : lightBorderBrush;
            Line2.Fill = activeIndex > 2 ? primaryBrush : lightBorderBrush;
            Line3.Fill = activeIndex > 3 ? primaryBrush : lightBorderBrush;
            Line4.Fill = activeIndex > 4 ? primaryBrush : lightBorderBrush;
        }

        private void UpdateIndicator(Border indicator, TextBlock label, int stepIndex, int activeIndex)
        {
            // Brushes are resolved on every call, so each update repeats these lookups five times.
            var primaryBrush = (System.Windows.Media.Brush)FindResource("BrushPrimary");
            var textInverseBrush = (System.Windows.Media.Brush)FindResource("BrushTextInverse");
            var lightBorderBrush = (System.Windows.Media.Brush)FindResource("BrushBorderLight");
            var textBrush = (System.Windows.Media.Brush)FindResource("BrushTextPrimary");
            var textMutedBrush = (System.Windows.Media.Brush)FindResource("BrushTextMuted");

            if (stepIndex <= activeIndex)
            {
                // Ativa ou Concluída
                indicator.Background = primaryBrush;
                // The number is only recoloured when the indicator's direct child is a TextBlock.
                // Any other child keeps its colour.
                if (indicator.Child is TextBlock tb) tb.Foreground = textInverseBrush;
                label.Foreground = textBrush;
                label.FontWeight = System.Windows.FontWeights.SemiBold;
            }
            else
            {
                // Pendente
                indicator.Background = lightBorderBrush;
                if (indicator.Child is TextBlock tb) tb.Foreground = textMutedBrush;
                label.Foreground = textMutedBrush;
                label.FontWeight = System.Windows.FontWeights.Normal;
            }
        }
    }
}
