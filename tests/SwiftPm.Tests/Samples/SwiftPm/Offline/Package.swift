// swift-tools-version:5.5
import PackageDescription

let package = Package(
    name: "Offline",
    dependencies: [
        .package(url: "https://github.com/apple/swift-argument-parser.git", from: "1.2.0"),
        .package(url: "https://github.com/example/branch-kit.git", branch: "main"),
        .package(url: "https://github.com/example/private-kit.git", from: "2.0.0"),
    ],
    targets: [
        .target(name: "Offline", dependencies: ["BranchKit", "PrivateKit"]),
    ]
)
