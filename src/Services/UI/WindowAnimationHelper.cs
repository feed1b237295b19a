using System;
using System.Windows;
using System.Windows.Media.Animation;

namespace PDV_Galdelia.Services.UI
{
    /// <summary>
    /// Animações curtas das janelas do PDV.
    /// </summary>
    public static class WindowAnimationHelper
    {
        /// <summary>
        /// Entrada em fade (de transparente a opaco em 180 ms). A animação segura o valor final,
        /// então a janela termina sempre totalmente visível; se a animação falhar, a opacidade vai
        /// direto para 1.
        /// </summary>
        public static void AnimateEntrance(Window janela)
        {
            try
            {
                var fade = new DoubleAnimation(0, 1, TimeSpan.FromMilliseconds(180))
                {
                    EasingFunction = new QuadraticEase { EasingMode = EasingMode.EaseOut }
                };
                janela.BeginAnimation(UIElement.OpacityProperty, fade);
            }
            catch
            {
                janela.Opacity = 1;
            }
        }
    }
}
