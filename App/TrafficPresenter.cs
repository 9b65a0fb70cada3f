using System.Collections.Generic;
using ZaltaRel.Core;
using ZaltaRel.Presentation;
using ZaltaRel.Race;
using ZaltaRel.Track;
using ZaltaRel.Vehicles;
using UnityEngine;

namespace ZaltaRel.App
{
    /// <summary>
    /// Montre la circulation d'en face : une voiture de la configuration par place du flot,
    /// habillée comme celles de la course, posée à l'heure de course.
    /// </summary>
    public sealed class TrafficPresenter : MonoBehaviour
    {
        private RaceDirector _director;
        private TrafficFlow _traffic;
        private readonly List<Transform> _cars = new List<Transform>();

        /// <summary><paramref name="dressing"/> peut être nul : les voitures restent alors nues.</summary>
        public static TrafficPresenter Create(Transform root, RaceDirector director, TrafficFlow traffic,
            GameConfig config, TrackTheme theme, ThemeDressing dressing)
        {
            var presenter = new GameObject("Circulation").AddComponent<TrafficPresenter>();
            presenter.transform.SetParent(root, false);
            presenter._director = director;
            presenter._traffic = traffic;
            for (int i = 0; i < traffic.Count; i++)
            {
                var car = new GameObject("Voiture d'en face " + (i + 1));
                car.transform.SetParent(presenter.transform, false);
                car.AddComponent<CarVisual>().Build(config.FindCar(config.TrafficCars[i % config.TrafficCars.Length]),
                    i % Campaign.StartingLiveries);
                dressing?.Dress(car);
                presenter._cars.Add(car.transform);
            }
            presenter.LateUpdate();
            return presenter;
        }

        private void LateUpdate()
        {
            float time = _director.RaceTime;
            for (int i = 0; i < _cars.Count; i++)
            {
                var (position, rotation) = _traffic.At(i, time);
                _cars[i].SetPositionAndRotation(position, rotation);
            }
        }
    }
}
