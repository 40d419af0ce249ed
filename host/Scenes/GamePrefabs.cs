// Part of the start: the race's prefabs that the game's code loads, made in code and registered with the Resources
// stand-in: each car (Cars/<id>/<id>), each level (Levels/<id>/<id>), the sceneries the levels use
// (Sceneries/<name>, and the "-ipad" ones that tablet-shaped screens load), and the race scene's templates under
// the names of the fields that hold them.
using System.Collections.Generic;
using CarGame.Car;
using CarGame.Level;
using CarGame.Model;
using CarGame.Rendering;
using CarGame.UI;
using CarGame.ViewControllers;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

namespace CarGame.Host
{
    public static class GamePrefabs
    {
        /// <summary>A car's wheels are this far before and behind its body's origin, and this far below it.</summary>
        private const float WheelBase = 1.3f;
        private const float WheelDrop = 0.5f;
        private const float WheelRadius = 0.45f;
        private const float LevelLength = 300f;

        public static void Register()
        {
            foreach (var car in CarDescriptionRepository.Instance.GetAll())
            {
                var id = car.Id;
                Resources.Register("Cars/" + id + "/" + id, () => Car(id));
            }
            var sceneries = new HashSet<string>();
            foreach (var level in LevelDescriptionRepository.Instance.GetAllDescriptions())
            {
                var id = level.Id;
                Resources.Register("Levels/" + id + "/" + id, () => Level(id));
                sceneries.Add("scenery_" + level.Scenery);
            }
            foreach (var scenery in sceneries)
            {
                var name = scenery;
                Resources.Register("Sceneries/" + name, () => Scenery(name));
                Resources.Register("Sceneries/" + name + "-ipad", () => Scenery(name + "-ipad"));
            }
            Resources.Register("LocalPlayerMarkerPrefab", () => PlayerMarker("LocalPlayerMarker"));
            Resources.Register("RemotePlayerMarkerPrefab", () => PlayerMarker("RemotePlayerMarker"));
            Resources.Register("PlayerResultSpritePrefab", () => PlayerResultRow("PlayerResultSprite", null).gameObject);
            Resources.Register("PlayerResultsPrefab", () => PlayerResultRow("PlayerResults", null).gameObject);
            Resources.Register("RatingDialogPrefab", RatingDialog);
            Resources.Register("RemotePlayerIndicatorPrefab", RemotePlayerIndicator);
        }

        /// <summary>Missing art with a name: the code finds wheel sprites by name, and the car preview reads the car's.</summary>
        internal static Sprite NamedSprite(string name)
        {
            var sprite = Sprite.Create(new Texture2D(4, 4) { name = name }, new Rect(0, 0, 4, 4), Vector2.zero);
            sprite.name = name;
            return sprite;
        }

        internal static TextMeshProUGUI Tmp(string name, Transform parent, string text = "", bool active = true)
        {
            var label = SceneKit.Ui(name, parent, active).AddComponent<TextMeshProUGUI>();
            label.text = text;
            return label;
        }

        /// <summary>A row of race results; the badges are off until the code shows them.</summary>
        internal static PlayerResultSprite PlayerResultRow(string name, Transform parent)
        {
            var row = SceneKit.Ui(name, parent).AddComponent<PlayerResultSprite>();
            row.PlayerNameText = SceneKit.Text("PlayerNameText", row.transform);
            row.RaceTimeText = SceneKit.Text("RaceTimeText", row.transform);
            row.ChatBadge = Badge("ChatBadge", row.transform, "Chat");
            row.RematchBadge = Badge("RematchBadge", row.transform, "Rematch");
            row.DisconnectedBadge = Badge("DisconnectedBadge", row.transform, "Disconnected");
            return row;
        }

        private static Image Badge(string name, Transform parent, string label)
        {
            var badge = SceneKit.Ui(name, parent, false).AddComponent<Image>();
            SceneKit.Text("Label", badge.transform, label);
            return badge;
        }

        private static GameObject Child(string name, Transform parent, Vector2 position = new Vector2())
        {
            var child = new GameObject(name);
            child.transform.SetParent(parent, false);
            child.transform.localPosition = position;
            return child;
        }

        private static SpriteRenderer SpriteImage(string name, Transform parent, string spriteName)
        {
            var image = Child(name, parent).AddComponent<SpriteRenderer>();
            image.sprite = NamedSprite(spriteName);
            return image;
        }

        /// <summary>
        /// The root holds the body (CarControl, its rigidbody, the two wheel joints, the body sprite first of its
        /// sprites, the wheel-stop colliders, the lights and the boost particles) and the two wheel bodies beside it.
        /// </summary>
        private static GameObject Car(string id)
        {
            var root = new GameObject(id);
            var body = Child("body", root.transform);
            body.AddComponent<SpriteRenderer>().sprite = NamedSprite(id);
            body.AddComponent<Rigidbody2D>().mass = 800;
            // The chassis' collider; the stand-in has no polygon collider.
            body.AddComponent<Collider2D>();
            var frontWheel = Wheel("front_wheel", root.transform, new Vector2(WheelBase, -WheelDrop), id);
            var rearWheel = Wheel("rear_wheel", root.transform, new Vector2(-WheelBase, -WheelDrop), id);
            WheelJoint(body, rearWheel);
            WheelJoint(body, frontWheel);
            WheelStop("front_wheel_stop", body.transform, new Vector2(WheelBase, 0.2f));
            WheelStop("rear_wheel_stop", body.transform, new Vector2(-WheelBase, 0.2f));

            var backLights = SpriteImage("BackLights", body.transform, "back_lights");
            var fader = backLights.gameObject.AddComponent<SpriteFader>();
            fader.CurrentFadeDirection = FadeDirection.Out;
            fader.FadeDuration = 0.2f;

            var car = body.AddComponent<CarControl>();
            car.FrontWheelBody = frontWheel.gameObject;
            car.RearWheelBody = rearWheel.gameObject;
            car.BackLights = backLights.gameObject;
            car.Nitro = Particles("Nitro", body.transform, new Vector2(-2f, 0));
            car.Rocket = Particles("Rocket", body.transform, new Vector2(-2f, 0.3f));
            // The Enforcer is the police car, with a strobing light on its roof.
            if (id.StartsWith("car_enforcer"))
            {
                var strobe = SpriteImage("StrobeLight", body.transform, "strobe_light");
                strobe.transform.localPosition = new Vector3(0, 0.8f, 0);
                strobe.gameObject.AddComponent<SpriteStrober>().HalfPeriod = 0.25f;
                car.StrobeLight = strobe.gameObject;
            }
            return root;
        }

        private static Rigidbody2D Wheel(string name, Transform parent, Vector2 position, string carId)
        {
            var wheel = Child(name, parent, position);
            var body = wheel.AddComponent<Rigidbody2D>();
            body.mass = 30;
            Child("collider", wheel.transform).AddComponent<CircleCollider2D>().radius = WheelRadius;
            SpriteImage("image", wheel.transform, carId + "_wheel");
            return body;
        }

        private static void WheelJoint(GameObject body, Rigidbody2D wheel)
        {
            var joint = body.AddComponent<WheelJoint2D>();
            joint.connectedBody = wheel;
            joint.anchor = wheel.transform.localPosition;
            joint.autoConfigureConnectedAnchor = false;
            joint.useMotor = true;
        }

        /// <summary>CarControl finds the stops by their layer and tells front from rear by the offset's sign.</summary>
        private static void WheelStop(string name, Transform body, Vector2 offset)
        {
            var stop = Child(name, body);
            stop.layer = LayerMask.NameToLayer("wheel_stop");
            var collider = stop.AddComponent<CircleCollider2D>();
            collider.offset = offset;
            collider.radius = 0.1f;
        }

        private static GameObject Particles(string name, Transform parent, Vector2 position)
        {
            var particles = Child(name, parent, position).AddComponent<ParticleSystem>();
            particles.playOnAwake = false;
            return particles.gameObject;
        }

        /// <summary>
        /// The level's root carries the SceneryLoader; below it the "start", the ground on the ground layer, the
        /// pickups (a trigger tagged with the powerup beside the sprite the pickup code fades), a checkpoint and the
        /// finish trigger tagged "finish".
        /// </summary>
        private static GameObject Level(string id)
        {
            var root = new GameObject(id);
            root.AddComponent<SceneryLoader>();
            Child("start", root.transform, new Vector2(0, 1));
            var ground = Child("ground", root.transform);
            ground.layer = LayerMask.NameToLayer("ground");
            ground.AddComponent<Collider2D>();
            Pickup(root.transform, "powerup_nitro", LevelConstants.PowerUpPickupableNitro, LevelLength * 0.2f);
            Trigger(root.transform, "checkpoint", "checkpoint", LevelLength * 0.4f);
            Pickup(root.transform, "powerup_rocket", LevelConstants.PowerUpPickupableRocket, LevelLength * 0.6f);
            Trigger(root.transform, "finish", "finish", LevelLength);
            return root;
        }

        private static Collider2D Trigger(Transform parent, string name, string tag, float x)
        {
            var trigger = Child(name, parent, new Vector2(x, 1));
            trigger.tag = tag;
            var collider = trigger.AddComponent<Collider2D>();
            collider.isTrigger = true;
            return collider;
        }

        private static void Pickup(Transform level, string name, string tag, float x)
        {
            var group = Child(name, level);
            Trigger(group.transform, "loot_" + tag, tag, x);
            SpriteImage("image", group.transform, tag).transform.localPosition = new Vector3(x, 1, 0);
        }

        private static GameObject Scenery(string name)
        {
            var root = new GameObject(name);
            root.AddComponent<ParallaxController>();
            ParallaxLayer(root.transform, "sky", Vector2.zero, true);
            ParallaxLayer(root.transform, "far", new Vector2(0.1f, 0.05f), false);
            ParallaxLayer(root.transform, "near", new Vector2(0.3f, 0.15f), false);
            return root;
        }

        private static void ParallaxLayer(Transform scenery, string name, Vector2 ratio, bool singleInstance)
        {
            var layer = Child(name, scenery).AddComponent<ParallaxLayer>();
            layer.ParallaxRatio = ratio;
            layer.LayerSize = new Vector2(40, 12);
            layer.SingleInstance = singleInstance;
            SpriteImage("image", layer.transform, name);
        }

        private static GameObject PlayerMarker(string name)
        {
            var marker = SceneKit.Ui(name, null);
            SceneKit.Ui("Avatar", marker.transform).AddComponent<ImageWithSeparateAlpha>();
            return marker;
        }

        private static GameObject RemotePlayerIndicator()
        {
            var indicator = SceneKit.Ui("RemotePlayerIndicator", null).AddComponent<RemotePlayerIndicator>();
            indicator.UsernameText = SceneKit.Text("UsernameText", indicator.transform);
            return indicator.gameObject;
        }

        /// <summary>
        /// The dialog sits on a backdrop Image, which the controller fades and destroys with it. The controller turns the root
        /// canvas off, so the backdrop's group ignores the groups above it, as a dialog on top must.
        /// </summary>
        private static GameObject RatingDialog()
        {
            var backdrop = SceneKit.FullScreen(SceneKit.Ui("RatingDialog", null));
            backdrop.AddComponent<CanvasGroup>().ignoreParentGroups = true;
            var dialog = SceneKit.Ui("Dialog", backdrop.transform);
            var controller = dialog.AddComponent<StoreRatingDialogViewController>();
            SceneKit.Text("Message", dialog.transform, "Do you enjoy the game?\nPlease rate it in the store.");
            SceneKit.Button("RateUsButton", dialog.transform, "Rate Us", controller.OnRateUsTapped);
            SceneKit.Button("LaterButton", dialog.transform, "Later", controller.OnLaterTapped);
            SceneKit.Button("NoThanksButton", dialog.transform, "No Thanks", controller.OnNoThanksTapped);
            return backdrop;
        }
    }
}
