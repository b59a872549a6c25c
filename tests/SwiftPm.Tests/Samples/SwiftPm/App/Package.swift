// swift-tools-version:5.5
import PackageDescription

let package = Package(
    name: "App",
    dependencies: [
        .package(url: "https://github.com/apple/swift-argument-parser.git", from: "1.2.0"),
        .package(url: "https://github.com/SwiftGit2/SwiftGit2.git", .upToNextMinor(from: "0.10.0")),
    ],
    targets: [
        .target(
            name: "App",
            dependencies: [
                .product(name: "ArgumentParser", package: "swift-argument-parser"),
                "SwiftGit2",
            ]),
        .testTarget(
            name: "AppTests",
            dependencies: ["App"]),
    ]
)
